/*
 * Provides two test helpers: a loopback HTTP server that answers from a URL-to-response map and
 * records every request it reads, and a static point that resets game state and collects the log.
 * The server's constructor starts a background accept loop. Each connection carries one request:
 * it may first be turned into a TLS tunnel through CONNECT, using a certificate generated once per
 * process, and is then answered and closed. AsProxy points HttpClient.DefaultProxy at the server
 * and adds the certificate to the current user's root store, and Dispose undoes both before
 * stopping the listener. TestGame's static constructor sets the data paths and hooks the log
 * before any Reset runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>A small HTTP server on 127.0.0.1 that answers mapped URLs (404 otherwise) and records what it gets; as a proxy
/// it also takes https:// URLs, through a tunnel under a certificate for download.game.example that .NET trusts meanwhile.</summary>
public sealed class LocalHttpServer : IDisposable
{
    /// <summary>
    /// Built once and shared by every server instance; it holds a private key, which SslStream
    /// needs to authenticate as a server.
    /// </summary>
    private static readonly X509Certificate2 s_certificate = MakeCertificate();
    /// <summary>
    /// Port 0 lets the OS pick a free port, and Url reads the chosen port back once the listener
    /// has started.
    /// </summary>
    private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly Dictionary<string, (int status, byte[] body)> m_routes = new Dictionary<string, (int, byte[])>();
    /// <summary>
    /// Filled by the serving thread under the m_routes lock, in arrival order; header names are
    /// matched case-insensitively.
    /// </summary>
    public readonly List<(string method, string url, Dictionary<string, string> headers, byte[] body)> Requests = new List<(string, string, Dictionary<string, string>, byte[])>();

    public LocalHttpServer()
    {
        // Start binds the listener, so LocalEndpoint, and therefore Url, has the real port only
        // after this call.
        m_listener.Start();
        // A background thread does not keep the process alive; the loop ends when Stop makes
        // AcceptTcpClient throw.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string Url { get { return "http://127.0.0.1:" + ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

    /// <summary>Makes .NET's default proxy this server, so every http:// URL reaches it.</summary>
    public LocalHttpServer AsProxy()
    {
        System.Net.Http.HttpClient.DefaultProxy = new WebProxy(Url);
        TrustCertificate(true);
        return this;
    }

    private static X509Certificate2 MakeCertificate()
    {
        // The subject and the DNS subject-alternative name give the same host, so TLS name checks
        // pass for https URLs to that host.
        var request = new CertificateRequest("CN=download.game.example", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("download.game.example");
        request.CertificateExtensions.Add(names.Build());
        // Valid from one day before now until one day after. Round-tripping through PFX returns a
        // certificate that owns its loaded private key, independent of the disposed one.
        using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private static void TrustCertificate(bool trust)
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // Only the public part is added or removed, so the private key never enters the store.
            var publicPart = X509CertificateLoader.LoadCertificate(s_certificate.RawData);
            if (trust) store.Add(publicPart);
            else store.Remove(publicPart);
        }
    }

    /// <summary>
    /// Mapping the same URL again replaces the earlier answer. The lock is shared with Serve, so
    /// routes can change while requests arrive.
    /// </summary>
    public void Map(string url, byte[] body, int status = 200) { lock (m_routes) m_routes[url] = (status, body); }
    public void Map(string url, string body, int status = 200) { Map(url, Encoding.UTF8.GetBytes(body), status); }

    private void Serve()
    {
        while (true)
        {
            TcpClient client;
            // Dispose's Stop makes the accept call throw, which ends this loop and the thread.
            try { client = m_listener.AcceptTcpClient(); } catch (Exception) { return; }
            using (client)
            {
                Stream stream = client.GetStream();
                var reader = new BinaryReader(stream);
                var origin = Url;
                var (head, headers) = ReadHead(reader);
                if (head[0] == "CONNECT")
                {
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    var tls = new SslStream(stream);
                    // A failed handshake skips to the next connection; the using block still
                    // disposes the client.
                    try { tls.AuthenticateAsServer(s_certificate); } catch (Exception) { continue; }
                    stream = tls;
                    reader = new BinaryReader(tls);
                    origin = "https://" + head[1].Split(':')[0];
                    (head, headers) = ReadHead(reader);
                }
                // Only a Content-Length body is read; without that header the recorded body is
                // empty.
                var body = headers.TryGetValue("Content-Length", out var len) ? reader.ReadBytes(int.Parse(len)) : new byte[0];
                // Proxied plain-HTTP requests carry an absolute URL, while direct requests carry a
                // path that gets the origin prefixed.
                var url = head[1].StartsWith("http") ? head[1] : origin + head[1];
                (int status, byte[] body) answer;
                lock (m_routes)
                {
                    Requests.Add((head[0], url, headers, body));
                    if (!m_routes.TryGetValue(url, out answer)) answer = (404, Encoding.UTF8.GetBytes("not found"));
                }
                // The reason phrase is OK only for status 200 and Error for every other status.
                // Content-Length together with Connection: close tells the client that the
                // response ends with this body.
                var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + answer.status + " " + (answer.status == 200 ? "OK" : "Error") + "\r\nContent-Length: " + answer.body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(answer.body, 0, answer.body.Length);
            }
        }
    }

    private static (string[] head, Dictionary<string, string> headers) ReadHead(BinaryReader reader)
    {
        // The request line splits on spaces into method, target and version.
        var head = ReadLine(reader).Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads headers until the empty line, splitting each at its first colon; a repeated header
        // keeps its last value.
        for (var line = ReadLine(reader); line.Length > 0; line = ReadLine(reader))
            headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
        return (head, headers);
    }

    private static string ReadLine(BinaryReader reader)
    {
        var sb = new StringBuilder();
        // Reads one byte at a time, so nothing after the head is buffered away from the later body
        // read. Each byte becomes one char, and dropping '\r' accepts both CRLF and bare LF line
        // ends.
        for (char c = (char)reader.ReadByte(); c != '\n'; c = (char)reader.ReadByte())
            if (c != '\r') sb.Append(c);
        return sb.ToString();
    }

    public void Dispose()
    {
        // A WebProxy with no address lets later HttpClient requests go direct again.
        System.Net.Http.HttpClient.DefaultProxy = new WebProxy();
        TrustCertificate(false);
        m_listener.Stop();
    }
}

/// <summary>Puts the engine stand-in and the game's statics back to a fresh start, and gathers the log.</summary>
public static class TestGame
{
    /// <summary>
    /// Including the process id keeps test processes that run side by side from sharing files.
    /// </summary>
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);
    public static readonly List<string> Log = new List<string>();

    static TestGame()
    {
        Application.dataPath = Path.Combine(AppContext.BaseDirectory, "Assets");
        Application.persistentDataPath = Path.Combine(DataDir, "persistent");
        // Keeps only the message text; like every other access to Log, it locks the list.
        Application.logMessageReceived += (condition, stack, type) => { lock (Log) Log.Add(condition); };
    }

    public static void Reset()
    {
        Engine.ClearScene();
        GameEngine.ClearAll();
        Application.platform = RuntimePlatform.WindowsEditor;
        // Nulls Singleton's private static s_instance through reflection, so no HotUpdateConfig
        // instance carries over from an earlier test.
        typeof(Singleton<HotUpdate.HotUpdateConfig>).GetField("s_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        lock (Log) Log.Clear();
        // Deleting and then recreating the folder gives each test an empty persistent directory.
        if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
        Directory.CreateDirectory(Application.persistentDataPath);
    }

    public static void Frames(int count, float dt = 1f / 30)
    {
        // Advances count frames of dt seconds each; for example, Frames(8, 0.25f) covers 2
        // seconds.
        for (int i = 0; i < count; i++) Engine.Frame(dt);
    }

    public static bool Logged(string text)
    {
        // A substring match, so a logged line counts if it merely contains text.
        lock (Log) return Log.Any(l => l.Contains(text));
    }
}
