// Stands in for the network path to graph.microsoft.com, outlook.office365.com and www.googleapis.com:
// a CONNECT proxy on 127.0.0.1 that ends TLS with certificates from its own CA and answers the requests inside.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stubs.Cloud;

public sealed class CloudStandIn : IDisposable
{
    readonly string _dataFile;
    readonly TcpListener _listener;
    readonly X509Certificate2 _ca = CreateCa();
    readonly RSA _leafKey = RSA.Create(2048);
    readonly Dictionary<string, X509Certificate2> _leaves = new();
    readonly HashSet<TcpClient> _clients = new();

    public int Port { get; }

    /// <summary>Starts the proxy (port 0: any free one), trusts its CA for the current user, writes the CA as PEM to caPemPath if given.</summary>
    public static CloudStandIn Start(string dataFile, int port = 0, string? caPemPath = null) => new(dataFile, port, caPemPath);

    CloudStandIn(string dataFile, int port, string? caPemPath)
    {
        _dataFile = Path.GetFullPath(dataFile);
        Data.Load(_dataFile);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite))
            store.Add(X509CertificateLoader.LoadCertificate(_ca.RawData));
        if (caPemPath != null) File.WriteAllText(caPemPath, _ca.ExportCertificatePem() + "\n");
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true }.Start();
    }

    /// <summary>Stops the proxy, closes its connections and removes its CA from the store.</summary>
    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) foreach (var c in _clients) c.Dispose();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        store.Remove(_ca);
    }

    void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; } // stopped
            lock (_clients) _clients.Add(client);
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    void Serve(TcpClient client)
    {
        try
        {
            var net = client.GetStream();
            // The client sends nothing after CONNECT until answered, so this reader holds no TLS bytes.
            var (connect, _) = ReadHead(new StreamReader(net, Encoding.Latin1, false));
            if (connect is not ["CONNECT", var authority, _])
            {
                Write(net, new Response(404, "text/plain", "only CONNECT is served"));
                return;
            }
            var host = authority.Split(':')[0];
            net.Write("HTTP/1.1 200 Connection established\r\n\r\n"u8);
            using var ssl = new SslStream(net);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = LeafFor(host) });
            var reader = new StreamReader(ssl, Encoding.Latin1, false);
            while (ReadHead(reader) is ([var method, var target, _], var headers))
            {
                if (headers.GetValueOrDefault("Expect")?.ToLowerInvariant() == "100-continue") ssl.Write("HTTP/1.1 100 Continue\r\n\r\n"u8);
                // Latin-1 reads one char a byte, so Content-Length counts chars here.
                var body = new char[int.Parse(headers.GetValueOrDefault("Content-Length") ?? "0")];
                reader.ReadBlock(body);
                Write(ssl, Answer(new Request(host, method, target, headers, Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(body)))));
            }
        }
        catch (Exception) { } // the client left or the handshake failed; Answer catches the services' own errors
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }

    Response Answer(Request r)
    {
        try
        {
            var data = Data.Load(_dataFile);
            return Graph.Answer(r, data) ?? Ews.Answer(r, data) ?? Google.Answer(r, data)
                ?? new Response(404, "text/plain", $"no service at https://{r.Host}{r.Path}");
        }
        catch (Exception e)
        {
            // A missing or malformed parameter is the client's error.
            return new Response(e is FormatException or ArgumentException or System.Xml.XmlException ? 400 : 500, "text/plain", e.Message);
        }
    }

    /// <summary>The request line's words and the headers; no words when the connection has ended.</summary>
    static (string[] Line, Dictionary<string, string> Headers) ReadHead(StreamReader reader)
    {
        var line = reader.ReadLine()?.Split(' ') ?? [];
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (line.Length > 0 && reader.ReadLine() is { Length: > 0 } header)
            if (header.Split(':', 2) is [var name, var value]) headers[name.Trim()] = value.Trim();
        return (line, headers);
    }

    static void Write(Stream s, Response r)
    {
        var body = Encoding.UTF8.GetBytes(r.Body);
        var reason = r.Status switch { 200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 404 => "Not Found", _ => "Internal Server Error" };
        s.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {r.Status} {reason}\r\nContent-Type: {r.ContentType}\r\nContent-Length: {body.Length}\r\n"
                                        + (r.Header is null ? "" : r.Header + "\r\n") + "\r\n"));
        s.Write(body);
    }

    static X509Certificate2 CreateCa()
    {
        var request = new CertificateRequest("CN=Cloud stand-in CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    }

    /// <summary>A certificate for the host (SAN, serverAuth) signed by the CA, made once a host.</summary>
    X509Certificate2 LeafFor(string host)
    {
        lock (_leaves)
        {
            if (_leaves.TryGetValue(host, out var cached)) return cached;
            var request = new CertificateRequest($"CN={host}", _leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(host);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            using var cert = request.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
            using var withKey = cert.CopyWithPrivateKey(_leafKey);
            // SslStream on Linux wants the key the way a PFX import gives it.
            return _leaves[host] = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        }
    }
}

sealed record Request(string Host, string Method, string Target, Dictionary<string, string> Headers, string Body)
{
    public string Path => Target.Split('?')[0];
    public string? Header(string name) => Headers.GetValueOrDefault(name);

    /// <summary>The query parameter's decoded value.</summary>
    public string? Q(string name) => Target.Split('?', 2).ElementAtOrDefault(1)?.Split('&').Select(p => p.Split('=', 2))
        .LastOrDefault(p => Uri.UnescapeDataString(p[0]) == name) is [_, var value] ? Uri.UnescapeDataString(value) : null;
}

sealed record Response(int Status, string ContentType, string Body, string? Header = null)
{
    static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static Response Json(int status, object body, string? header = null) =>
        new(status, "application/json; charset=utf-8", JsonSerializer.Serialize(body, Options), header);
}
