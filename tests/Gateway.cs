using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ServerRequestManagerLdapLib;
using Xunit;

/// <summary>
/// The backend (slapd from stubs/slapd) and the gateway as the service joins them: a
/// ServerRequestManagerLdap started on its own thread, reading ldap.conf beside the library.
/// </summary>
public sealed class Gateway : IDisposable
{
    public const int BackendPort = 23890;
    public const int BackendTlsPort = 23636;
    public const int Port = 23389;
    public const string Base = "dc=example,dc=com";
    public static readonly string Bin = Path.GetDirectoryName(typeof(ServerRequestManagerLdap).Assembly.Location);
    public static readonly string Repo = FindRepo();
    public readonly string Work = Path.Combine(Path.GetTempPath(), "gateway-tests-" + Guid.NewGuid().ToString("N"));
    readonly ServerRequestManagerLdap _server = new ServerRequestManagerLdap();
    int _version;

    public string Users => Path.Combine(Work, "users.txt");
    public string Pfx => Path.Combine(Work, "gateway.pfx");
    public string Thumbprint { get; }

    public Gateway()
    {
        Directory.CreateDirectory(Work);
        // bob's PelreZa password differs from his directory one, so a test can tell which was checked.
        File.WriteAllLines(Users, new[] { "alice=alice-secret", "bob=bob-pelreza,BypassMFA", "ldapgw=gateway-secret,BypassMFA", "gwlocal=local-secret", "carol=car,ol" });
        Assert.Equal(0, Run("sh", Path.Combine(Repo, "stubs/slapd/start.sh") + " " + Path.Combine(Work, "slapd") + " " + BackendPort + " " + BackendTlsPort).Code);
        // The gateway's own certificate, in the legacy PKCS#12 that Mono reads; ldapsearch trusts it.
        string crt = Path.Combine(Work, "gateway.crt");
        Assert.Equal(0, Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext subjectAltName=IP:127.0.0.1 -keyout " + Work + "/gateway.key -out " + crt).Code);
        Assert.Equal(0, Run("openssl", "pkcs12 -export -in " + crt + " -inkey " + Work + "/gateway.key -out " + Pfx + " -passout pass:pfx-secret -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1").Code);
        Thumbprint = Run("openssl", "x509 -in " + crt + " -noout -fingerprint -sha1").Output.Split('=')[1].Replace(":", "").Trim();
        Environment.SetEnvironmentVariable("LDAPTLS_CACERT", crt);
        Configure();
        new Thread(() => _server.ServerStart()) { IsBackground = true }.Start();
        WaitForPort(Port, true);
    }

    public static string Dn(string user)
    {
        return "uid=" + user + ",ou=people," + Base;
    }

    /// <summary>
    /// Writes ldap.conf into dir (the library's by default): the given lines, then the defaults,
    /// which they override since the first of a key wins. Each write is dated later than the last.
    /// </summary>
    public void Configure(params string[] lines)
    {
        ConfigureIn(Bin, Port, lines);
    }

    public void ConfigureIn(string dir, int port, params string[] lines)
    {
        string conf = Path.Combine(dir, "ldap.conf");
        File.WriteAllLines(conf, lines.Concat(new[]
        {
            "TraceLevel=1", "LdapGatewayPort=" + port, "LdapGatewayEndPoint=127.0.0.1", "LdapTargetDirectory=Ldap",
            "LdapEndPoint=127.0.0.1", "LdapEndPointPort=" + BackendPort, "LdapUseTls=0", "AuthServerURL=" + Users,
            "LdapGatewayServiceAccount=" + Dn("ldapgw"), "LdapGatewayServiceAccountPw=gateway-secret",
            "AllowSMS=1", "AllowPushApp=1"
        }));
        File.SetLastWriteTime(conf, DateTime.Now.AddSeconds(++_version));
    }

    /// <summary>
    /// Starts DrateTor.exe under mono-service from a copy of the build output with its own ldap.conf.
    /// </summary>
    public Process StartService(string name, int port, params string[] lines)
    {
        string dir = Path.Combine(Work, name);
        Directory.CreateDirectory(dir);
        foreach (string file in Directory.GetFiles(Bin))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        ConfigureIn(dir, port, lines);
        var info = new ProcessStartInfo("mono-service", "-l:" + dir + "/lock -d:" + dir + " --no-daemon DrateTor.exe") { UseShellExecute = false };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        var service = Process.Start(info);
        WaitForPort(port, true);
        return service;
    }

    /// <summary>
    /// The lines that the stand-in appended to the outbox for user.
    /// </summary>
    public string[][] Sent(string user)
    {
        string outbox = Users + ".outbox";
        return (File.Exists(outbox) ? File.ReadAllLines(outbox) : new string[0]).Select(l => l.Split(' ')).Where(l => l[0] == user).ToArray();
    }

    /// <summary>
    /// What the in-process gateway has written to its trace files so far.
    /// </summary>
    public static string Trace()
    {
        return string.Concat(Directory.GetFiles(Path.Combine(Bin, "logs")).OrderBy(f => f).Select(File.ReadAllText));
    }

    public static (int Code, string Output) Ldap(string tool, string uri, string dn, string password, string extra = "")
    {
        return Run(tool, "-x -H " + uri + " " + (dn == null ? "" : "-D " + dn + " -w \"" + password + "\" ") + extra);
    }

    public static (int Code, string Output) Run(string file, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        if (!process.WaitForExit(30000)) process.Kill();
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        return (process.ExitCode, output);
    }

    public static void WaitForPort(int port, bool open)
    {
        for (int i = 0; i < 300 && IsOpen("127.0.0.1", port) != open; i++) Thread.Sleep(100);
        Assert.Equal(open, IsOpen("127.0.0.1", port));
    }

    public static bool IsOpen(string address, int port)
    {
        try
        {
            using (new TcpClient(address, port)) return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    static string FindRepo()
    {
        var dir = new DirectoryInfo(Bin);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir.FullName;
    }

    public void Dispose()
    {
        _server.ServerStop();
        Run("sh", "-c \"kill $(cat " + Path.Combine(Work, "slapd/slapd.pid") + ")\"");
    }
}

[CollectionDefinition("gateway")]
public class GatewayCollection : ICollectionFixture<Gateway>
{
}
