/*
 * Runs the gateway as a separate TLS service on its own port, with a certificate taken from a PFX
 * file or from the machine store by thumbprint. While one service is still running, ConfigureIn
 * rewrites its settings to show that a backend host name not matching its certificate, or a PFX
 * password that fails, stops binds. Each service is killed in a finally block, so a failed
 * assertion cannot leave it holding the port.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[Collection("gateway")]
public class TlsTests
{
    readonly Gateway _gateway;

    public TlsTests(Gateway gateway)
    {
        _gateway = gateway;
    }

    [Fact]
    public void PfxListenerWithBackendOverTlsBindsWithSentCodeAndSearches()
    {
        const int port = 23392;
        // The listener's certificate comes from the PFX, and the backend is reached over TLS on
        // the fixture's backend TLS port.
        string[] tls = { "LdapGatewaySslCertificatePfxPath=" + _gateway.Pfx, "LdapGatewaySslCertificatePfxPw=pfx-secret", "LdapUseTls=1", "LdapEndPointPort=" + Gateway.BackendTlsPort };
        using (Process service = _gateway.StartService("pfx", port, tls.Concat(new[] { "LdapEndPoint=localhost" }).ToArray()))
        {
            try
            {
                string uri = "ldaps://127.0.0.1:" + port;
                Assert.Equal(49, Gateway.Ldap("ldapwhoami", uri, Gateway.Dn("alice"), "alice-secret,S").Code);
                string code = _gateway.Sent("alice").Last()[2];
                var search = Gateway.Ldap("ldapsearch", uri, Gateway.Dn("alice"), "alice-secret," + code, "-b " + Gateway.Base + " (uid=bob) dn");
                Assert.Equal(0, search.Code);
                Assert.Contains("dn: " + Gateway.Dn("bob"), search.Output);

                // The backend's certificate names localhost, not the address.
                _gateway.ConfigureIn(Path.Combine(_gateway.Work, "pfx"), port, tls.Concat(new[] { "LdapEndPoint=127.0.0.1" }).ToArray());
                Assert.NotEqual(0, Gateway.Ldap("ldapwhoami", uri, Gateway.Dn("bob"), "bob-secret").Code);

                // A PFX password that no longer opens it: nothing is served with the earlier certificate.
                _gateway.ConfigureIn(Path.Combine(_gateway.Work, "pfx"), port, new[] { "LdapGatewaySslCertificatePfxPw=wrong", "LdapEndPoint=localhost" }.Concat(tls).ToArray());
                Assert.NotEqual(0, Gateway.Ldap("ldapwhoami", uri, Gateway.Dn("bob"), "bob-secret").Code);
            }
            finally
            {
                Gateway.Run("kill", service.Id.ToString());
            }
        }
    }

    [Fact]
    public void ListenerTakesItsCertificateByThumbprintFromTheStore()
    {
        const int port = 23393;
        // Imports the PFX into the machine's My store so the service can find it by thumbprint.
        Assert.Equal(0, Gateway.Run("mono", "/usr/lib/mono/4.5/certmgr.exe -add -c -m -p pfx-secret My " + _gateway.Pfx).Code);
        // The thumbprint is given in lower case, and the bind still succeeds.
        using (Process service = _gateway.StartService("thumbprint", port, "LdapGatewaySslCertificateThumbprint=" + _gateway.Thumbprint.ToLower()))
        {
            try
            {
                Assert.Equal(0, Gateway.Ldap("ldapwhoami", "ldaps://127.0.0.1:" + port, Gateway.Dn("bob"), "bob-secret").Code);
            }
            finally
            {
                Gateway.Run("kill", service.Id.ToString());
            }
        }
    }
}
