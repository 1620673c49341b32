/*
 * Runs a real icecast2 process on loopback for the streaming tests. The constructor picks ports,
 * writes a self-signed certificate and a config file into a temporary folder, then starts the
 * server and waits until its JSON status page answers. Stop and Start can be called again later to
 * drop and restore the server, and Dispose stops it and removes the folder. GetStatusJson and
 * GetSource read the server's status page, and WaitUntil is the polling helper the tests use.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace QuaneNix.Tests;

/// <summary>
/// Debian's icecast2 on loopback, with a config of the tests: port P for HTTP and Icecast sources,
/// P+1 for Shoutcast sources (its shoutcast-mount), and an SSL port with a self-signed certificate.
/// </summary>
public sealed class IcecastServer : IDisposable
{
    public const string SourcePassword = "bravania-test";
    public const string ShoutcastMount = "/sc";

    private readonly string _dir = Directory.CreateTempSubdirectory("icecast-").FullName;
    private Process? _process;

    public int Port { get; }
    public int SslPort { get; }

    public IcecastServer()
    {
        // Each port is checked together with the next one, because Port + 1 must also be free for
        // Shoutcast sources.
        Port = FindFreePortPair();
        // The SSL port must not collide with either port of the first pair.
        do SslPort = FindFreePortPair(); while (SslPort == Port || SslPort == Port + 1);
        bool root = Environment.UserName == "root";
        Directory.CreateDirectory(Path.Combine(_dir, "log"));
        // When run as root, the config makes icecast2 switch to nobody, so the folders need modes
        // that user can enter and write logs into.
        if (root && OperatingSystem.IsLinux())
        {
            // icecast2 drops to nobody before it opens its logs
            File.SetUnixFileMode(_dir, (UnixFileMode)0x1ED);
            File.SetUnixFileMode(Path.Combine(_dir, "log"), (UnixFileMode)0x1FF);
        }
        // The certificate is valid from one day before to one day after now. The PEM file holds
        // the certificate followed by its PKCS#8 private key, the single file the
        // `ssl-certificate` path points to.
        using (var key = RSA.Create(2048))
        using (var cert = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                   .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            File.WriteAllText(Path.Combine(_dir, "icecast.pem"), cert.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() + "\n");
        // The source password doubles as the admin password. The `changeowner` element is written
        // only when running as root, matching the folder modes set above.
        File.WriteAllText(Path.Combine(_dir, "icecast.xml"), $"""
            <icecast>
              <limits><clients>50</clients><sources>10</sources><source-timeout>10</source-timeout><burst-on-connect>1</burst-on-connect></limits>
              <authentication>
                <source-password>{SourcePassword}</source-password>
                <admin-user>admin</admin-user><admin-password>{SourcePassword}</admin-password>
              </authentication>
              <hostname>127.0.0.1</hostname>
              <listen-socket><port>{Port}</port><bind-address>127.0.0.1</bind-address><shoutcast-mount>{ShoutcastMount}</shoutcast-mount></listen-socket>
              <listen-socket><port>{SslPort}</port><bind-address>127.0.0.1</bind-address><ssl>1</ssl></listen-socket>
              <mount type="default"><charset>UTF-8</charset></mount>
              <fileserve>1</fileserve>
              <paths>
                <basedir>/usr/share/icecast2</basedir>
                <logdir>{_dir}/log</logdir>
                <webroot>/usr/share/icecast2/web</webroot>
                <adminroot>/usr/share/icecast2/admin</adminroot>
                <ssl-certificate>{_dir}/icecast.pem</ssl-certificate>
              </paths>
              <logging><accesslog>access.log</accesslog><errorlog>error.log</errorlog><loglevel>3</loglevel></logging>
              <security><chroot>0</chroot>{(root ? "<changeowner><user>nobody</user><group>nogroup</group></changeowner>" : "")}</security>
            </icecast>
            """);
        Start();
    }

    public void Start()
    {
        // Output is redirected but never read here.
        _process = Process.Start(new ProcessStartInfo("icecast2", $"-c {_dir}/icecast.xml")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Start returns only once the status page answers, failing the test if that takes over ten
        // seconds.
        WaitUntil(() => GetStatusJson() != null, TimeSpan.FromSeconds(10), "icecast2 did not start");
    }

    public void Stop()
    {
        if (_process == null) return;
        try { _process.Kill(); } catch { }
        // Waits up to five seconds for the process to exit, so a following Start does not find the
        // ports still in use.
        _process.WaitForExit(5000);
        _process.Dispose();
        _process = null;
    }

    public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

    public JsonElement? GetStatusJson()
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            string json = client.GetStringAsync(Url("/status-json.xsl")).GetAwaiter().GetResult();
            // Clone gives an element that does not depend on the parsed document. Any failure,
            // such as no server yet or unexpected JSON, yields null so callers can poll.
            return JsonDocument.Parse(json).RootElement.GetProperty("icestats").Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The status-json entry of a mount's source, or null while it has none.</summary>
    public JsonElement? GetSource(string mount)
    {
        if (GetStatusJson() is not JsonElement stats || !stats.TryGetProperty("source", out var source)) return null;
        // Icecast lists a single source as one object and several as an array, so both shapes
        // become an array.
        var sources = source.ValueKind == JsonValueKind.Array ? source.EnumerateArray().ToArray() : new[] { source };
        // A mount matches when a source's listen URL ends with it.
        return sources.Cast<JsonElement?>().FirstOrDefault(s => s!.Value.GetProperty("listenurl").GetString()!.EndsWith(mount));
    }

    public static void WaitUntil(Func<bool> condition, TimeSpan timeout, string because)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is tested before the clock, so a condition that is already true passes
            // even after the timeout. Otherwise the assert fails with the given reason once the
            // time is up.
            Assert.True(sw.Elapsed < timeout, because);
            Thread.Sleep(100);
        }
    }

    private static int FindFreePortPair()
    {
        while (true)
        {
            // Port 0 lets the system choose a free port. If port + 1 cannot be bound, a
            // SocketException is thrown and the loop tries again. Both listeners are stopped
            // before returning, so icecast2 can bind them.
            var first = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            int port = ((IPEndPoint)first.LocalEndpoint).Port;
            try
            {
                var second = new TcpListener(IPAddress.Loopback, port + 1);
                second.Start();
                second.Stop();
                return port;
            }
            catch (SocketException) { }
            finally { first.Stop(); }
        }
    }

    public void Dispose()
    {
        Stop();
        try { Directory.Delete(_dir, true); } catch { }
    }
}
