/*
 * Exercises a running gateway end to end through the shared "gateway" fixture. Clients bind with a
 * password and an MFA code or method joined by a comma, and the tests check LDAP result codes: 0
 * for success, 49 for invalid credentials. The fixture's Sent log records delivered codes, with
 * the method at index 1 and the code at index 2. Each test reconfigures the fixture before acting,
 * because the fixture's state and port are shared by every class in the collection.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Libs.LDAP.Core;
using ServerRequestManagerLdapLib;
using Xunit;

[Collection("gateway")]
public class GatewayTests
{
    const string Uri = "ldap://127.0.0.1:23389";
    readonly Gateway _gateway;

    public GatewayTests(Gateway gateway)
    {
        _gateway = gateway;
        // Every test first calls Configure with no settings; tests that need other settings then
        // call Configure again with them.
        gateway.Configure();
    }

    [Fact]
    public void SentCodeBindsAndSearchesPassThrough()
    {
        // A method letter in place of a code is refused with 49, but it makes the gateway send a
        // code that the following binds use.
        Assert.Equal(49, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("alice"), "alice-secret,S").Code);
        string[] sms = _gateway.Sent("alice").Last();
        Assert.Equal("Sms", sms[1]);

        var one = Gateway.Ldap("ldapsearch", Uri, Gateway.Dn("alice"), "alice-secret," + sms[2], "-b " + Gateway.Base + " (uid=alice) dn");
        Assert.Equal(0, one.Code);
        Assert.Contains("dn: " + Gateway.Dn("alice"), one.Output);
        var two = Gateway.Ldap("ldapsearch", Uri, Gateway.Dn("alice"), "alice-secret," + sms[2], "-b " + Gateway.Base + " (|(uid=alice)(uid=bob)) dn");
        Assert.Equal(0, two.Code);
        Assert.Contains("dn: " + Gateway.Dn("bob"), two.Output);
        Assert.Contains("numEntries: 2", two.Output);
        // The code is tied to the user's own password: another user's password with the same code
        // is refused.
        Assert.Equal(49, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("alice"), "bob-secret," + sms[2]).Code);
        // The trace must never contain a one-time code.
        Assert.DoesNotContain(sms[2], Gateway.Trace());
    }

    [Fact]
    public void MethodWhoseAllowSettingIsOffIsRefused()
    {
        _gateway.Configure("AllowSMS=0");
        int sent = _gateway.Sent("alice").Length;
        // With AllowSMS=0 the request is refused, and the unchanged count shows that no code was
        // sent.
        Assert.Equal(49, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("alice"), "alice-secret,SendSMS").Code);
        Assert.Equal(sent, _gateway.Sent("alice").Length);
    }

    [Fact]
    public async Task ApprovedPushBinds()
    {
        // The bind blocks until the push is approved, so it runs on its own task while this thread
        // polls.
        var bind = Task.Run(() => Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("alice"), "alice-secret,?"));
        string[] push = null;
        // Polls every 100 ms, for at most 10 seconds, until a PushApp record appears.
        for (int i = 0; i < 100 && push == null; i++)
        {
            Thread.Sleep(100);
            push = _gateway.Sent("alice").LastOrDefault(l => l[1] == "PushApp");
        }
        Assert.NotNull(push);
        // Appending the pushed code to the users file's ".approved" companion is what approves the
        // push.
        File.AppendAllText(_gateway.Users + ".approved", push[2] + "\n");
        Assert.Equal(0, (await bind).Code);
    }

    [Fact]
    public void BypassMfaUserBindsWithThePasswordAlone()
    {
        // A user who bypasses MFA binds without any comma or code.
        Assert.Equal(0, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("bob"), "bob-secret").Code);
    }

    [Fact]
    public void TargetPelreZaChecksItsOwnPasswordForUidAndCnNames()
    {
        _gateway.Configure("LdapTargetDirectory=PelreZa");
        Assert.Equal(0, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("bob"), "bob-pelreza").Code);
        // Both uid= and cn= forms of the DN are accepted.
        Assert.Equal(0, Gateway.Ldap("ldapwhoami", Uri, "cn=bob,ou=people," + Gateway.Base, "bob-pelreza").Code);
        Assert.Equal(49, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("bob"), "bob-secret").Code);
        // A password holding a comma: the code follows the last one.
        Assert.Equal(49, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("carol"), "car,ol,S").Code);
        Assert.Equal(0, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("carol"), "car,ol," + _gateway.Sent("carol").Last()[2]).Code);
    }

    [Fact]
    public void TargetActiveDirectoryChecksTheLocalAccount()
    {
        // Creates the local system account only if it does not already exist, then sets its
        // password, so the test can be rerun.
        Assert.Equal(0, Gateway.Run("sh", "-c \"id gwlocal || useradd -M gwlocal; echo gwlocal:local-secret | chpasswd\"").Code);
        _gateway.Configure("LdapTargetDirectory=ActiveDirectory");
        Assert.Equal(49, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("gwlocal"), "local-secret,S").Code);
        string code = _gateway.Sent("gwlocal").Last()[2];
        Assert.Equal(0, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("gwlocal"), "local-secret," + code).Code);
        // Even with a valid code, a wrong local password is refused.
        Assert.Equal(49, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("gwlocal"), "wrong-secret," + code).Code);
    }

    [Fact]
    public void EmptyBindOrSearchBeforeAnyBindUsesTheServiceAccount()
    {
        // With no bind DN or password, the search still finds three entries.
        Assert.Contains("numEntries: 3", Gateway.Ldap("ldapsearch", Uri, null, null, "-b " + Gateway.Base + " (uid=*) dn").Output);

        var search = new LdapAttribute(LdapOperation.SearchRequest);
        // The fields follow an LDAP SearchRequest: base, scope 2 (whole subtree), alias
        // dereferencing 0, size and time limits 0, and typesOnly false.
        search.ChildAttributes.Add(new LdapAttribute(UniversalDataType.OctetString, Gateway.Base));
        search.ChildAttributes.Add(new LdapAttribute(UniversalDataType.Enumerated, 2));
        search.ChildAttributes.Add(new LdapAttribute(UniversalDataType.Enumerated, 0));
        search.ChildAttributes.Add(new LdapAttribute(UniversalDataType.Integer, 0));
        search.ChildAttributes.Add(new LdapAttribute(UniversalDataType.Integer, 0));
        search.ChildAttributes.Add(new LdapAttribute(UniversalDataType.Boolean, false));
        // Context tag 7 is the "present" filter, matching every entry that has a uid.
        search.ChildAttributes.Add(new LdapAttribute((byte)7, "uid"));
        // An empty constructed sequence stands for the list of attributes to return.
        search.ChildAttributes.Add(new LdapAttribute(new Tag(TagClass.Universal, true, (byte)UniversalDataType.Sequence)));
        var request = new LdapPacket(1);
        request.ChildAttributes.Add(search);
        var answers = new List<LdapAttribute>();
        using (var client = new TcpClient("127.0.0.1", Gateway.Port))
        {
            byte[] bytes = request.GetBytes();
            client.GetStream().Write(bytes, 0, bytes.Length);
            // Reads packets until a SearchResultDone arrives or parsing fails; ChildAttributes[1]
            // is the operation that follows the message ID.
            while (answers.LastOrDefault()?.LdapOperation != LdapOperation.SearchResultDone && LdapPacket.TryParsePacket(client.GetStream(), out LdapPacket answer))
            {
                answers.Add(answer.ChildAttributes[1]);
            }
        }
        // Three entries plus the done message.
        Assert.Equal(4, answers.Count);
        // The done message's first child is its result code, and 0 is success.
        Assert.Equal(0, answers.Last().ChildAttributes[0].GetValue<int>());
    }

    [Fact]
    public void TraceLevelTwoWritesThePackets()
    {
        _gateway.Configure("TraceLevel=2");
        // Only trace text written after this point is checked.
        int written = Gateway.Trace().Length;
        Assert.Equal(0, Gateway.Ldap("ldapwhoami", Uri, Gateway.Dn("bob"), "bob-secret").Code);
        Assert.Contains("..... Universal OctetString : " + Gateway.Dn("bob"), Gateway.Trace().Substring(written));
    }

    [Fact]
    public void InstallUtilRunsTheServiceInstaller()
    {
        var install = Gateway.Run("sh", "-c \"cd " + Gateway.Bin + " && mono /usr/lib/mono/4.5/installutil.exe DrateTor.exe\"");
        Assert.Equal(0, install.Code);
        Assert.Contains("OnCommitted", install.Output);
    }

    [Fact]
    public void ServiceUnderMonoServiceAnswersAndEndsOnKill()
    {
        const int port = 23391;
        // The fixture's gateway holds the port in ldap.conf: ServerStart gives 1, not a loop with no listener.
        var busy = Task.Run(() => new ServerRequestManagerLdap().ServerStart());
        Assert.True(busy.Wait(10000));
        // Exits within 10 seconds and returns 1.
        Assert.Equal(1, busy.Result);
        using (var service = _gateway.StartService("service", port))
        {
            try
            {
                Assert.Equal(0, Gateway.Ldap("ldapwhoami", "ldap://127.0.0.1:" + port, Gateway.Dn("bob"), "bob-secret").Code);
                // LdapGatewayEndPoint=127.0.0.1: another loopback address is not served.
                Assert.False(Gateway.IsOpen("127.0.0.2", port));
            }
            finally
            {
                Gateway.Run("kill", service.Id.ToString());
            }
            Assert.True(service.WaitForExit(10000));
            // Waits on the port with false after the process has exited.
            Gateway.WaitForPort(port, false);
        }
    }
}
