/*
 * Checks how LdapServerParams reads settings: Load writes the given lines to a temporary file and
 * requires Refresh to accept it. The tests cover default ports, unknown values and flag parsing.
 */
using System.IO;
using ServerRequestManagerLdapLib;
using Xunit;

public class SettingsTests
{
    static LdapServerParams Load(params string[] lines)
    {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        var settings = new LdapServerParams();
        Assert.True(settings.Refresh(file));
        return settings;
    }

    [Fact]
    public void BackendPortFollowsLdapUseTls()
    {
        // With no TLS setting the backend port is 636; LdapUseTls=false makes it 389, and explicit
        // ports override both.
        Assert.Equal(636, Load("LdapEndPoint=localhost").LdapEndPointPort);
        var plain = Load("LdapUseTls=false");
        Assert.False(plain.LdapUseTls);
        Assert.Equal(389, plain.LdapEndPointPort);
        var high = Load("LdapGatewayPort=40389", "LdapEndPointPort=40636");
        Assert.Equal(40389, high.LdapGatewayPort);
        Assert.Equal(40636, high.LdapEndPointPort);
    }

    [Fact]
    public void UnknownTargetFallsBackToLdapAndAllowFlagsNeedOne()
    {
        var settings = Load("LdapTargetDirectory=Novell", "AllowSMS=1", "AllowEmail=true");
        Assert.Equal(LdapServerParams.DirectoryType.Ldap, settings.LdapTargetDirectory);
        Assert.True(settings.AllowSms);
        // AllowSMS=1 turns SMS on, while AllowEmail=true leaves email off.
        Assert.False(settings.AllowEmail);
    }
}
