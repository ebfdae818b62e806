/*
 * Opens and keeps one TLS connection to a signalling server that exchanges one JSON object per
 * line, for one join code and student. ConnectAsync resolves the server from the environment,
 * completes the handshake, sends a teacher-join message and requires a joined reply before it
 * starts a background read loop. The read loop passes signal payloads, server errors and session
 * end to event subscribers, and it updates the lesson revision. Writes can come from any thread
 * and go through a one-slot gate. DisposeAsync cancels the lifetime token and closes the socket to
 * stop the loop, then waits for it before releasing the streams.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace PomocZdalna.Nauczyciel;

/// <summary>
/// Signalling link for one student: one TLS connection, JSON lines. The server setting is shared
/// with the account and lesson clients.
/// </summary>
internal sealed class SignalClient : IAsyncDisposable
{
    private const string DefaultServer = "203.0.113.10:8888";
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private readonly TcpClient _tcp;
    private readonly SslStream _stream;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private string? _lessonToken;
    private long _revision;
    private volatile bool _joined;
    private Task? _readLoop;

    /// <summary>
    /// Each read calls Server() again, so a change to the environment variable shows up on the next
    /// access.
    /// </summary>
    internal static string ServerHost => Server().Host;
    internal static int ServerPort => Server().Port;

    /// <summary>
    /// ASYSTA_SERWER is "host:port"; a missing or unparseable value falls back to the default.
    /// </summary>
    private static (string Host, int Port) Server()
    {
        // The host is everything before the last colon, so a bracketed IPv6 value such as
        // "[::1]:9000" gives host "::1" and port 9000. A value such as ":9000" (colon at index 0)
        // or "host:abc" (port does not parse) is used whole as the host, with port 8888.
        var value = Environment.GetEnvironmentVariable("ASYSTA_SERWER");
        if (string.IsNullOrWhiteSpace(value)) value = DefaultServer;
        var colon = value.LastIndexOf(':');
        return colon > 0 && int.TryParse(value[(colon + 1)..], out var port)
            ? (value[..colon].Trim('[', ']'), port)
            : (value.Trim(), 8888);
    }

    /// <summary>
    /// Accepts a certificate without policy errors, or one whose SHA-256 equals
    /// ASYSTA_SERWER_SHA256 (hex); nothing else.
    /// </summary>
    internal static bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        // Colons are removed so a pin written as "AB:CD:..." matches. Convert.ToHexString gives
        // uppercase, and the compare ignores case, so a lowercase pin also matches.
        var pinned = Environment.GetEnvironmentVariable("ASYSTA_SERWER_SHA256")?.Replace(":", "").Trim();
        if (certificate is null || string.IsNullOrEmpty(pinned)) return false;
        var hash = Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
        return string.Equals(hash, pinned, StringComparison.OrdinalIgnoreCase);
    }

    internal string Code { get; }
    internal string? SessionId { get; private set; }
    internal string IceServersJson { get; private set; } = "[]";
    internal bool IsJoined => _joined;

    internal event Action<JsonElement>? SignalReceived;
    internal event Action<SignalServerError>? ServerError;
    internal event Action<SessionEndedInfo>? SessionEnded;

    private SignalClient(string code, TcpClient tcp, SslStream stream)
    {
        Code = code;
        _tcp = tcp;
        _stream = stream;
        // leaveOpen keeps the SslStream open when the reader or writer is disposed; DisposeAsync
        // disposes the stream separately. AutoFlush sends each line as soon as it is written.
        _reader = new StreamReader(stream, Utf8, false, 16 * 1024, leaveOpen: true);
        _writer = new StreamWriter(stream, Utf8, 16 * 1024, leaveOpen: true) { AutoFlush = true };
    }

    internal static async Task<SignalClient> ConnectAsync(string code, string studentName, CancellationToken ct = default)
    {
        // The 15-second limit covers the TCP connect, the handshake, the join write and the reply
        // read. The source is disposed when this method returns, so the read loop depends only on
        // _lifetime.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var token = timeout.Token;
        var (host, port) = Server();
        var tcp = new TcpClient { NoDelay = true };
        SignalClient? client = null;
        try
        {
            await tcp.ConnectAsync(host, port, token).ConfigureAwait(false);
            var tls = new SslStream(tcp.GetStream(), false, ValidateServerCertificate);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, token).ConfigureAwait(false);
            // The reader and writer need the authenticated stream.
            client = new SignalClient(code, tcp, tls);
            await client.WriteAsync(new
            {
                type = "teacher-join",
                protocol = 3,
                sessionToken = TeacherAuthPreviewClient.ActiveSessionToken,
                code,
                name = studentName,
            }, token).ConfigureAwait(false);
            var line = await client._reader.ReadLineAsync(token).ConfigureAwait(false)
                ?? throw new IOException("Serwer zamknął połączenie sygnalizacji.");
            using (var document = JsonDocument.Parse(line))
            {
                var root = document.RootElement;
                if (Read(root, "type") == "error")
                {
                    var error = ReadError(root);
                    throw new SignalClientException(error.Code, error.Message, error.RetryAfterSeconds);
                }
                // Any reply type other than error or joined ends the connect with an IOException.
                // A missing lessonRevision starts at 0. IceServersJson stays "[]" unless
                // iceServers is an array.
                if (Read(root, "type") != "joined")
                    throw new IOException("Nieoczekiwana odpowiedź serwera sygnalizacji.");
                client.SessionId = Read(root, "sessionId");
                client._lessonToken = Read(root, "lessonToken");
                client._revision = ReadLong(root, "lessonRevision") ?? 0;
                if (root.TryGetProperty("iceServers", out var ice) && ice.ValueKind == JsonValueKind.Array)
                    client.IceServersJson = ice.GetRawText();
            }
            // _joined is set before the loop starts, so a session-ended or lost connection seen by
            // the loop can raise SessionEnded.
            client._joined = true;
            client._readLoop = Task.Run(client.ReadLoopAsync);
            return client;
        }
        catch
        {
            // If the client object exists, its disposal also closes the TCP client. _readLoop is
            // still null at this point, so DisposeAsync does not wait on a loop.
            if (client is not null) await client.DisposeAsync().ConfigureAwait(false);
            else tcp.Dispose();
            throw;
        }
    }

    private async Task ReadLoopAsync()
    {
        // This reason is used when the stream ends, when a line fails to parse or when a handler
        // throws; only a session-ended message replaces it, with an empty string when no reason is
        // given.
        string reason = "connection-lost";
        try
        {
            while (true)
            {
                var line = await _reader.ReadLineAsync(_lifetime.Token).ConfigureAwait(false);
                if (line is null) break;
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                switch (Read(root, "type"))
                {
                    case "signal" when root.TryGetProperty("data", out var data):
                        // The payload is cloned because the document is disposed at the end of
                        // this iteration. Handlers run on the read-loop thread. Message types not
                        // listed here are skipped.
                        SignalReceived?.Invoke(data.Clone());
                        break;
                    case "lesson-revision" when ReadLong(root, "revision") is long revision:
                        // The exchange pairs with Interlocked.Read in GetLessonPushState, which
                        // can be called from other threads.
                        Interlocked.Exchange(ref _revision, revision);
                        break;
                    case "error":
                        ServerError?.Invoke(ReadError(root));
                        break;
                    case "session-ended":
                        reason = Read(root, "reason") ?? "";
                        return;
                }
            }
        }
        catch (Exception error) when (!_lifetime.IsCancellationRequested)
        {
            PomocZdalna.Diagnostics.AppLogger.Warning("signal", "Przerwano połączenie sygnalizacji.", new { Type = error.GetType().Name });
        }
        catch (Exception)
        {
            // Disposal cancels the read; nothing is reported for a link closed on purpose.
        }
        finally
        {
            // DisposeAsync clears _joined and cancels _lifetime first, so closing the client on
            // purpose does not raise SessionEnded.
            var wasJoined = _joined;
            _joined = false;
            if (wasJoined && !_lifetime.IsCancellationRequested)
                SessionEnded?.Invoke(new SessionEndedInfo(reason));
        }
    }

    internal Task SendSignalAsync(object data, CancellationToken ct = default)
        => WriteAsync(new { type = "signal", data }, ct);

    private async Task WriteAsync(object message, CancellationToken ct)
    {
        // Serializing happens before the gate is taken, so the gate is held only while the line is
        // written. This keeps lines from concurrent senders from interleaving.
        var json = JsonSerializer.Serialize(message);
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try { await _writer.WriteLineAsync(json.AsMemory(), ct).ConfigureAwait(false); }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Returns null unless the client is joined, the join reply supplied both the session id and
    /// the lesson token, and the account client still has an active session token.
    /// </summary>
    internal LessonAccess? GetLessonAccess()
        => _joined && SessionId is not null && _lessonToken is not null
            && !string.IsNullOrWhiteSpace(TeacherAuthPreviewClient.ActiveSessionToken)
            ? new LessonAccess(Code, SessionId, _lessonToken)
            : null;

    internal (bool Active, long Revision) GetLessonPushState() => (_joined, Interlocked.Read(ref _revision));

    /// <summary>
    /// Missing fields get a default code and message. retryAfterSeconds stays null unless the field
    /// is a number that fits in a long.
    /// </summary>
    private static SignalServerError ReadError(JsonElement root) => new(
        Read(root, "code") ?? "error",
        Read(root, "message") ?? "Serwer odrzucił połączenie.",
        (int?)ReadLong(root, "retryAfterSeconds"));

    private static string? Read(JsonElement root, string property) => TeacherAuthPreviewClient.Read(root, property);

    /// <summary>
    /// Strings, fractions and values outside the Int64 range all give null.
    /// </summary>
    private static long? ReadLong(JsonElement root, string property)
        => root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;

    public async ValueTask DisposeAsync()
    {
        // A second call returns here, because the first call has already cancelled _lifetime.
        if (_lifetime.IsCancellationRequested) return;
        _joined = false;
        _lifetime.Cancel();
        // Closing the socket, together with the cancel, ends a pending ReadLineAsync. The loop is
        // then awaited before the reader and stream are disposed, so it never reads from a
        // disposed reader.
        _tcp.Dispose();
        if (_readLoop is not null)
            await _readLoop.ConfigureAwait(false);
        _reader.Dispose();
        _stream.Dispose();
        _lifetime.Dispose();
    }
}
