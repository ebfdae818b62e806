// Stand-in server for local runs and tests: not the real server.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace PomocZdalna.Serwer;

/// <summary>
/// TLS JSON-line listener (accounts, admin panel, lesson materials, teacher signalling) and HTTP
/// (student page and its WebSocket), both on 127.0.0.1. Port 0 takes any free port.
/// </summary>
public sealed partial class SerwerZastepczy : IAsyncDisposable
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly CancellationTokenSource _stop = new();
    private readonly X509Certificate2 _certificate = CreateCertificate();
    private readonly TcpListener _listener;
    private WebApplication? _http;
    private Task? _accept;

    public int TlsPort { get; }
    public int HttpPort { get; private set; }
    /// <summary>Hex SHA-256 of the certificate, for ASYSTA_SERWER_SHA256.</summary>
    public string CertificateSha256 => _certificate.GetCertHashString(HashAlgorithmName.SHA256);

    private SerwerZastepczy(int tlsPort, string seedPath)
    {
        Load(seedPath);
        _listener = new TcpListener(IPAddress.Loopback, tlsPort);
        _listener.Start();
        TlsPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public static async Task<SerwerZastepczy> StartAsync(int tlsPort, int httpPort, string? seedPath = null)
    {
        var server = new SerwerZastepczy(tlsPort, seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        try
        {
            server._accept = server.AcceptAsync();
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, httpPort));
            var app = server._http = builder.Build();
            app.UseWebSockets();
            app.MapGet("/", () =>
            {
                var page = Path.Combine(AppContext.BaseDirectory, "wwwroot", "uczen.html");
                return File.Exists(page) ? Results.File(page, "text/html; charset=utf-8") : Results.NotFound();
            });
            app.Map("/ws", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                await server.StudentAsync(socket);
            });
            await app.StartAsync();
            server.HttpPort = new Uri(app.Urls.First()).Port;
            return server;
        }
        catch
        {
            await server.DisposeAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        if (_http is not null) { await _http.StopAsync(); await _http.DisposeAsync(); }
        if (_accept is not null) await _accept;
        _certificate.Dispose();
    }

    /// <summary>
    /// Self-signed for 127.0.0.1 (CN and SAN). The PKCS#12 round trip gives a key that SslStream
    /// can use on every platform.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; } // stopped
            _ = HandleAsync(client);
        }
    }

    /// <summary>One connection: the first JSON line tells what it is.</summary>
    private async Task HandleAsync(TcpClient client)
    {
        var token = _stop.Token;
        try
        {
            using var _ = client;
            client.NoDelay = true;
            var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
            await using var tls = new SslStream(client.GetStream(), false);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, token);
            using var reader = new StreamReader(tls, Utf8, false, 16 * 1024, leaveOpen: true);
            await using var writer = new StreamWriter(tls, Utf8, 16 * 1024, leaveOpen: true) { AutoFlush = true };
            using var first = JsonDocument.Parse(await reader.ReadLineAsync(token) ?? "{}");
            var request = first.RootElement;
            switch (Text(request, "type"))
            {
                case "device-hello-v1": await AccountRequestAsync(reader, writer, address, token); break;
                case "lesson-materials-v1": await LessonAsync(request, reader, writer, token); break;
                case "teacher-join": await TeacherJoinAsync(request, new Peer(text => writer.WriteLineAsync(text), tls), reader, token); break;
                default: await Write(writer, No("Nieznany typ połączenia."), token); break;
            }
        }
        catch (Exception) { } // a broken or stopped connection ends only itself
    }

    /// <summary>
    /// device-hello-v1: a fresh nonce, then the device proof, whose signature must cover exactly
    /// the text TeacherDeviceKey signs; then one reply to the request it carries.
    /// </summary>
    private async Task AccountRequestAsync(StreamReader reader, StreamWriter writer, string address, CancellationToken token)
    {
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        await Write(writer, new { type = "device-challenge-v1", nonce }, token);
        using var proof = JsonDocument.Parse(await reader.ReadLineAsync(token) ?? "{}");
        var p = proof.RootElement;
        string key = Text(p, "devicePublicKey") ?? "", name = Text(p, "deviceName") ?? "", payload = Text(p, "request") ?? "";
        JsonDocument? document = null;
        try { document = JsonDocument.Parse(Convert.FromBase64String(payload)); } catch (Exception e) when (e is FormatException or JsonException) { }
        using var _ = document;
        var request = document?.RootElement ?? default;
        var type = document is null ? null : Text(request, "type");
        bool valid = document is not null && Text(p, "type") == "device-proof-v1"
            && Verify(key, "ASYSTA-DEVICE-V1\n" + nonce + "\n" + name + "\n" + payload, Text(p, "signature"));
        await writer.WriteLineAsync(Reply(() => !valid
            ? type == "teacher-auth-preview" ? AuthResult(false, "Nie udało się potwierdzić urządzenia.") : No("Nie udało się potwierdzić urządzenia.")
            : type switch
            {
                "teacher-auth-preview" => Auth(request, key, name, address),
                "teacher-presence" => Live(Text(request, "sessionToken")) is null ? No("Sesja wygasła. Zaloguj się ponownie.") : new { success = true },
                "teacher-admin" => Admin(request),
                _ => No("Nieznany typ żądania."),
            }).AsMemory(), token);
    }

    private static bool Verify(string key, string text, string? signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    /// <summary>Builds and serializes a reply under the lock, so no list changes while it is written out.</summary>
    private string Reply(Func<object> build)
    {
        lock (_gate) return JsonSerializer.Serialize(build(), Json);
    }

    private static Task Write(StreamWriter writer, object message, CancellationToken token)
        => writer.WriteLineAsync(JsonSerializer.Serialize(message, Json).AsMemory(), token);

    private static string? Text(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
