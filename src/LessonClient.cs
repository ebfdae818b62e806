/*
 * Each operation runs over its own short-lived TLS connection to the lesson-materials service.
 * Open connects, checks the server and sends one JSON request line with the access credentials,
 * the action and any extra fields. Response reads one JSON line back and rejects it unless success
 * is true. ListAsync and MessageAsync send one request and read one reply. UploadAsync and
 * DownloadAsync also stream the file as Base64 blocks of 32 KB, checked against a SHA-256 hash.
 * Deadline limits every operation, with a longer limit for file transfers.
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

internal sealed record LessonSnapshot(long Revision, long Sequence, LessonMessage[] Messages, LessonFile[] Files);

internal static class LessonClient
{
    /// <summary>
    /// Upper limit in bytes, checked for both upload and download before any file data is moved.
    /// </summary>
    internal const int MaxFile = 10_000_000;
    /// <summary>
    /// Block size in raw bytes. Each block is Base64-encoded on its own, so a full block of 32768
    /// bytes becomes 43692 characters, padding included.
    /// </summary>
    private const int Chunk = 32 * 1024;
    internal const string FileFilter = "Materiały lekcji|*.pdf;*.png;*.jpg;*.jpeg;*.gif;*.webp;*.txt;*.csv;*.docx;*.xlsx;*.pptx;*.sb3;*.hex;*.zip";
    /// <summary>
    /// Case-insensitive so camelCase server fields bind to the PascalCase record properties such as
    /// LessonSnapshot.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes instead of substituting replacement
    /// characters.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Owns the socket and the objects layered over it; Dispose ignores failures from the writer,
    /// reader and stream so each of them is still attempted.
    /// </summary>
    private sealed class Connection : IDisposable
    {
        public readonly TcpClient Tcp = new();
        public SslStream? Stream;
        public StreamReader? Reader;
        public StreamWriter? Writer;

        public void Dispose()
        {
            Tcp.Dispose();
            try { Writer?.Dispose(); } catch { }
            try { Reader?.Dispose(); } catch { }
            try { Stream?.Dispose(); } catch { }
        }
    }

    private static async Task<Connection> Open(LessonAccess access, string action, object? extra, CancellationToken ct)
    {
        var connection = new Connection();
        try
        {
            await connection.Tcp.ConnectAsync(SignalClient.ServerHost, SignalClient.ServerPort, ct).ConfigureAwait(false);
            connection.Tcp.NoDelay = true;
            // Checking the server certificate is left to the callback supplied by SignalClient.
            connection.Stream = new SslStream(connection.Tcp.GetStream(), false, SignalClient.ValidateServerCertificate);
            await connection.Stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = SignalClient.ServerHost,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                EncryptionPolicy = EncryptionPolicy.RequireEncryption,
                AllowRenegotiation = false,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, ct).ConfigureAwait(false);
            // leaveOpen stops the reader and writer from closing the SslStream, which Connection
            // disposes separately.
            connection.Reader = new StreamReader(connection.Stream, Utf8, false, 16 * 1024, leaveOpen: true);
            connection.Writer = new StreamWriter(connection.Stream, Utf8, 16 * 1024, leaveOpen: true) { AutoFlush = false };
            var request = new Dictionary<string, object?>
            {
                ["type"] = "lesson-materials-v1",
                ["code"] = access.Code,
                ["sessionId"] = access.SessionId,
                ["token"] = access.Token,
                ["action"] = action
            };
            // Fields of extra are merged into the top level of the request. A name already
            // present, such as code, makes Dictionary.Add throw, and Clone keeps each value usable
            // apart from the temporary element.
            if (extra is not null)
                foreach (var property in JsonSerializer.SerializeToElement(extra).EnumerateObject())
                    request.Add(property.Name, property.Value.Clone());
            await connection.Writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), ct).ConfigureAwait(false);
            await connection.Writer.FlushAsync(ct).ConfigureAwait(false);
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    private static async Task<JsonElement> Response(Connection c, CancellationToken ct)
    {
        string? line = await c.Reader!.ReadLineAsync(ct).ConfigureAwait(false);
        // A null line means the server closed the connection; the length cap rejects replies over
        // one million characters before parsing.
        if (line is null || line.Length > 1_000_000)
            throw new IOException("Brak poprawnej odpowiedzi serwera materiałów.");
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
            throw new IOException(root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
                ? message.GetString()! : "Operacja niedostępna (sprawdź wersję serwera).");
        // Cloned because the JsonDocument is disposed when this method returns.
        return root.Clone();
    }

    private static CancellationTokenSource Deadline(CancellationToken ct, bool transfer = false)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The token is cancelled by whichever comes first: the caller's token, or 8 seconds, or 3
        // minutes for transfers.
        source.CancelAfter(transfer ? TimeSpan.FromMinutes(3) : TimeSpan.FromSeconds(8));
        return source;
    }

    internal static async Task<LessonSnapshot?> ListAsync(LessonAccess access, long revision, CancellationToken ct)
    {
        using var time = Deadline(ct);
        using var c = await Open(access, "list", new { revision }, time.Token).ConfigureAwait(false);
        var root = await Response(c, time.Token).ConfigureAwait(false);
        // Null means the server marked the list unchanged for the given revision, so no snapshot
        // is built.
        if (root.TryGetProperty("unchanged", out var unchanged) && unchanged.ValueKind == JsonValueKind.True) return null;
        return JsonSerializer.Deserialize<LessonSnapshot>(root, Json) ?? throw new IOException("Niepoprawna lista materiałów.");
    }

    internal static async Task MessageAsync(LessonAccess access, string text, CancellationToken ct)
    {
        using var time = Deadline(ct);
        using var c = await Open(access, "message", new { text }, time.Token).ConfigureAwait(false);
        await Response(c, time.Token).ConfigureAwait(false);
    }

    internal static async Task<string[]> UploadAsync(LessonAccess[] recipients, string path, IProgress<int> progress, CancellationToken ct)
    {
        // For example, 31 recipients fail here before the file is even opened.
        if (recipients.Length is < 1 or > 30) throw new IOException("Wybierz od 1 do 30 odbiorców.");
        using var time = Deadline(ct, true);
        var token = time.Token;
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, Chunk,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        long size = file.Length;
        if (size <= 0 || size > MaxFile) throw new IOException("Plik musi mieć od 1 bajta do 10 MB.");
        // The whole file is hashed first so the hash can go in the upload header, then the
        // position is rewound so the same bytes are sent.
        string sha = Convert.ToHexString(await SHA256.HashDataAsync(file, token).ConfigureAwait(false));
        file.Position = 0;
        // The first recipient's credentials authenticate the connection; the remaining ones travel
        // in replaces as code, sessionId and token triples.
        var replaces = recipients.Skip(1).Select(x => new { code = x.Code, sessionId = x.SessionId, token = x.Token }).ToArray();
        using var c = await Open(recipients[0], "upload", new { name = Path.GetFileName(path), size, sha256 = sha, replaces }, token).ConfigureAwait(false);
        // The first reply accepts the header, and file data is only sent after it.
        await Response(c, token).ConfigureAwait(false);
        var data = new byte[Chunk];
        long pos = 0;
        while (pos < size)
        {
            int n = (int)Math.Min(Chunk, size - pos);
            await file.ReadExactlyAsync(data.AsMemory(0, n), token).ConfigureAwait(false);
            string chunk = Convert.ToBase64String(data, 0, n); // Base64 nie zawiera znaków nowej linii.
            // Blocks are written back to back with no separators, so the framing rests on block
            // lengths alone, matching how DownloadAsync reads them.
            await c.Writer!.WriteAsync(chunk.AsMemory(), token).ConfigureAwait(false);
            await c.Writer!.FlushAsync(token).ConfigureAwait(false);
            pos += n;
            // Capped at 99 so that 100 is reported only after the server's final reply; for
            // example, 16384 of 32768 bytes reports 49.
            progress.Report((int)(pos * 99 / size));
        }
        var root = await Response(c, token).ConfigureAwait(false);
        progress.Report(100);
        // A missing deliveredSessionIds makes GetProperty throw, while a JSON null gives an empty
        // array.
        return JsonSerializer.Deserialize<string[]>(root.GetProperty("deliveredSessionIds"), Json) ?? [];
    }

    /// <summary>Pobiera dokładnie wskazaną wersję do pliku atomowo; przerwane połączenie nie zostawia widocznego pliku.</summary>
    internal static async Task<bool> DownloadAsync(LessonAccess access, LessonFile expected, string destination, IProgress<int> progress, CancellationToken ct)
    {
        using var time = Deadline(ct, true);
        var token = time.Token;
        using var c = await Open(access, "download", new { fileId = expected.Id }, token).ConfigureAwait(false);
        var header = await Response(c, token).ConfigureAwait(false);
        // The header must describe exactly the file the caller listed, with the same size, hash
        // (case-insensitive) and id; otherwise the list is out of date.
        long size = header.GetProperty("size").GetInt64();
        string sha = header.GetProperty("sha256").GetString() ?? "";
        if (size <= 0 || size > MaxFile || size != expected.Size ||
            !string.Equals(sha, expected.Sha256, StringComparison.OrdinalIgnoreCase) ||
            header.GetProperty("id").GetString() != expected.Id)
            throw new IOException("Metadane pliku zmieniły się. Odśwież listę.");
        // The temporary file sits next to the destination so the final File.Move is a rename on
        // the same volume, and CreateNew refuses an existing name.
        var folder = Path.GetDirectoryName(Path.GetFullPath(destination))!;
        string temp = Path.Combine(folder, ".asysta-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: Chunk, FileOptions.Asynchronous))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var data = new byte[Chunk];
                // Sized for a full block: (32768 + 2) / 3 * 4 = 43692 characters.
                var chars = new char[(Chunk + 2) / 3 * 4];
                long pos = 0;
                while (pos < size)
                {
                    int n = (int)Math.Min(Chunk, size - pos);
                    // Expected Base64 length of this block; for example, a last block of 7232
                    // bytes needs (7234 / 3) * 4 = 9644 characters.
                    int encoded = 4 * ((n + 2) / 3);
                    int read = 0;
                    while (read < encoded)
                    {
                        // Reads through the same StreamReader that read the header line, because
                        // it may already hold buffered characters from past that line.
                        int part = await c.Reader!.ReadAsync(chars.AsMemory(read, encoded - read), token).ConfigureAwait(false);
                        if (part == 0) throw new EndOfStreamException();
                        read += part; // obsługuje brak znaków nowej linii
                    }
                    // Each block must decode to exactly n bytes, so padding is only accepted at
                    // the end of a block.
                    if (!Convert.TryFromBase64Chars(chars.AsSpan(0, encoded), data, out int bytes) || bytes != n)
                        throw new IOException("Niepoprawny blok pliku.");
                    hash.AppendData(data, 0, n);
                    await file.WriteAsync(data.AsMemory(0, n), token).ConfigureAwait(false);
                    pos += n;
                    progress.Report((int)(pos * 99 / size));
                }
                // The hash is checked before the data is flushed and moved; on a mismatch the
                // finally block deletes the partial file.
                if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Błędna suma SHA-256. Plik nie został zapisany.");
                await file.FlushAsync(token).ConfigureAwait(false);
            }
            // A cancellation that arrives after the last block still prevents the rename.
            token.ThrowIfCancellationRequested();
            // With overwrite false, an existing file at the destination causes an exception, and
            // finally then removes the temporary file.
            File.Move(temp, destination, overwrite: false);
            progress.Report(100);
            // Best-effort: niektóre woluminy/uprawnienia nie zawsze zapisują ADS.
            if (OperatingSystem.IsWindows())
            {
                // Writes the Windows Mark of the Web stream that tags the file as coming from the
                // Internet zone.
                try { File.WriteAllText(destination + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n"); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Plik jest już skutecznie zapisany na dysku. Wysłanie pojedynczego ACK jest
            // opcjonalne: opóźnione ACK nie może błędnie nakazywać ponownego pobierania.
            try
            {
                await c.Writer!.WriteAsync("ACK".AsMemory(), token).ConfigureAwait(false);
                await c.Writer!.FlushAsync(token).ConfigureAwait(false);
                await Response(c, token).ConfigureAwait(false);
                // True only when the server confirmed the ACK; a false result still leaves the
                // downloaded file in place.
                return true;
            }
            catch { return false; }
        }
        finally { try { File.Delete(temp); } catch { } }
    }
}
