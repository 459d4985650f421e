// Zastepstwo hosta aktualizacji launchera (https://launcher-host.example/SoldarioClient), ktory
// tu nie jest osiagalny. Dziala jako proxy HTTP: na CONNECT launcher-host.example:443 odpowiada 200,
// potem mowi TLS jako launcher-host.example (certyfikat samopodpisany, robiony przy starcie)
// i serwuje pliki z podanego folderu: GET /SoldarioClient/<sciezka> albo 404.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZenroBex.Stubs;

public sealed class UpdateHost : IDisposable
{
    public const string HostName = "launcher-host.example";
    private const string BasePath = "/SoldarioClient/";

    private readonly string _root;
    private readonly TcpListener _listener;

    public X509Certificate2 Certificate { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public UpdateHost(string root, int port = 0)
    {
        _root = Path.GetFullPath(root);
        Certificate = CreateCertificate();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public static async Task Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Uzycie: UpdateHost <folder> [port]");
            Environment.Exit(2);
        }

        using var host = new UpdateHost(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        string pem = Path.Combine(Path.GetTempPath(), "zenrobex-updatehost.pem");
        File.WriteAllText(pem, host.Certificate.ExportCertificatePem());
        Console.WriteLine($"Folder hosta: {host._root}");
        Console.WriteLine($"Certyfikat (PEM): {pem}");
        Console.WriteLine($"HTTPS_PROXY=http://127.0.0.1:{host.Port}");
        await Task.Delay(Timeout.Infinite);
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest($"CN={HostName}", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(HostName);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Eksport i ponowne wczytanie - na Windows SslStream wymaga klucza, ktory nie jest efemeryczny.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; } // listener zatrzymany
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                string[] request = (await ReadHeadAsync(stream)).Split(' ');
                if (request[0] == "CONNECT")
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate });
                    stream = ssl;
                    request = (await ReadHeadAsync(stream)).Split(' ');
                }

                byte[]? body = request[0] == "GET" && request.Length > 1 ? FindFile(request[1]) : null;
                string head = body == null
                    ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                if (body != null)
                    await stream.WriteAsync(body);
                await stream.FlushAsync();
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException)
            {
                // klient rozlaczyl sie albo odrzucil certyfikat
            }
        }
    }

    /// <summary>Tresc pliku dla celu zadania (sciezka albo pelny adres, query ignorowane) albo null.</summary>
    private byte[]? FindFile(string target)
    {
        string path = new Uri(new Uri("https://" + HostName), target).AbsolutePath;
        if (!path.StartsWith(BasePath, StringComparison.Ordinal))
            return null;

        string full = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(path[BasePath.Length..])));
        if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
            return null;
        return File.ReadAllBytes(full);
    }

    /// <summary>Czyta naglowki zadania do pustej linii (bajt po bajcie, zeby nie zjesc poczatku TLS) i zwraca pierwsza linie.</summary>
    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
        {
            if (await stream.ReadAsync(one) == 0)
                throw new IOException("Polaczenie zamkniete przed koncem naglowkow.");
            head.Append((char)one[0]);
        }
        return head.ToString().Split("\r\n")[0];
    }

    public void Dispose()
    {
        _listener.Stop();
        Certificate.Dispose();
    }
}
