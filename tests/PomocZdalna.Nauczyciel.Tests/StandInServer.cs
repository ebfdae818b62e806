using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace PomocZdalna.Nauczyciel.Tests;

/// <summary>
/// Hosts the stand-in server for a test class, points the app's clients at it and signs the
/// seeded teacher in, as the sign-in window would (the device key is made here with RSA, since
/// the app's CNG key does not run on Linux).
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    private Serwer.SerwerZastepczy? _server;
    public int HttpPort => _server!.HttpPort;

    public async Task InitializeAsync()
    {
        _server = await Serwer.SerwerZastepczy.StartAsync(0, 0);
        // These are set before the sign-in below, which connects with SignalClient's host, port
        // and certificate check.
        Environment.SetEnvironmentVariable("ASYSTA_SERWER", "127.0.0.1:" + _server.TlsPort);
        Environment.SetEnvironmentVariable("ASYSTA_SERWER_SHA256", _server.CertificateSha256);
        using var result = await AccountRequestAsync(new { type = "teacher-auth-preview", protocol = 3, action = "login", login = "nauczyciel", password = "nauczyciel123" });
        var root = result.RootElement;
        // The result is rebuilt from the reply's login, token and expiry so the app's clients
        // start with the teacher signed in.
        TeacherAuthPreviewClient.RememberAuthenticatedSession(new TeacherAuthPreviewResult(
            true, "", root.GetProperty("login").GetString(), root.GetProperty("sessionToken").GetString(),
            DateTimeOffset.Parse(root.GetProperty("expiresAtUtc").GetString()!), false));
    }

    public async Task DisposeAsync()
    {
        if (_server is not null) await _server.DisposeAsync();
    }

    private static async Task<JsonDocument> AccountRequestAsync(object request)
    {
        // Each request uses its own TLS connection carrying one JSON object per line: hello,
        // challenge, proof, reply.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(SignalClient.ServerHost, SignalClient.ServerPort);
        using var tls = new SslStream(tcp.GetStream(), false, SignalClient.ValidateServerCertificate);
        await tls.AuthenticateAsClientAsync(SignalClient.ServerHost);
        // UTF-8 without a byte order mark keeps the first line plain JSON. leaveOpen lets the TLS
        // stream's own using close it.
        using var reader = new StreamReader(tls, new UTF8Encoding(false), false, 16 * 1024, leaveOpen: true);
        // AutoFlush sends each line at once; without it the read of the reply would wait for a
        // request still in the buffer.
        using var writer = new StreamWriter(tls, new UTF8Encoding(false), 16 * 1024, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync("{\"type\":\"device-hello-v1\"}");
        using var challenge = JsonDocument.Parse((await reader.ReadLineAsync())!);
        var nonce = challenge.RootElement.GetProperty("nonce").GetString();
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request));
        using var key = RSA.Create(2048);
        // The signed text joins a fixed marker, the server's nonce, the device name "test" and the
        // payload with newlines; the same name and payload go in the proof. A new key is made on
        // every call.
        var signature = key.SignData(Encoding.UTF8.GetBytes("ASYSTA-DEVICE-V1\n" + nonce + "\ntest\n" + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        await writer.WriteLineAsync(JsonSerializer.Serialize(new
        {
            type = "device-proof-v1",
            devicePublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            deviceName = "test",
            request = payload,
            signature = Convert.ToBase64String(signature),
        }));
        // The reply to the proof is the single next line.
        return JsonDocument.Parse((await reader.ReadLineAsync())!);
    }

    /// <summary>A student stand-in registered over the server's WebSocket.</summary>
    public async Task<Student> StudentAsync()
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{HttpPort}/ws"), default);
        var student = new Student(socket);
        await student.SendAsync(new { type = "register" });
        // The code comes from the "registered" reply; messages of any other type sent before it
        // are skipped.
        student.Code = (await student.ReceiveAsync("registered")).GetProperty("code").GetString()!;
        return student;
    }

    public sealed class Student(ClientWebSocket socket) : IDisposable
    {
        public string Code { get; set; } = "";
        public ClientWebSocket Socket => socket;

        public Task SendAsync(object message)
            => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);

        /// <summary>The next message of the given type; others are skipped.</summary>
        public async Task<JsonElement> ReceiveAsync(string type)
        {
            // The ten-second limit covers the whole wait, skipped messages included.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Messages larger than the 64 KiB buffer arrive over several reads and are collected
            // until EndOfMessage.
            var buffer = new byte[64 * 1024];
            while (true)
            {
                using var text = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, timeout.Token);
                    text.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                var root = JsonDocument.Parse(text.ToArray()).RootElement;
                if (root.GetProperty("type").GetString() == type) return root;
            }
        }

        public void Dispose() => socket.Dispose();
    }
}
