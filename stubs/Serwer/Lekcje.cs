// Stand-in server for local runs and tests: not the real server.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PomocZdalna.Serwer;

/// <summary>
/// Signalling between a teacher's TLS link and the student page that registered the code, and the
/// lesson materials of each teacher-student session.
/// </summary>
public sealed partial class SerwerZastepczy
{
    private const int Chunk = 32 * 1024;
    private readonly Dictionary<string, Peer> _students = [];
    private readonly Dictionary<string, Lesson> _lessons = [];

    /// <summary>
    /// A teacher's signalling link or a student's WebSocket; writes from several threads take
    /// turns. A student's Teacher is the link of the teacher who holds its code.
    /// </summary>
    private sealed class Peer(Func<string, Task> write, IDisposable connection)
    {
        private readonly SemaphoreSlim _turn = new(1, 1);
        public string Code = "";
        public Peer? Teacher;
        public Task Send(object message) => Send(() => message);
        public async Task Send(Func<object> message)
        {
            await _turn.WaitAsync();
            try { await write(JsonSerializer.Serialize(message(), Json)); }
            catch (Exception) { } // the other side is gone
            finally { _turn.Release(); }
        }
        public void Close() => connection.Dispose();
    }

    private sealed record Note(long Id, string Text, DateTime TimeUtc);
    private sealed record Material(string Id, string Name, long Size, string Sha256, long Sequence, [property: JsonIgnore] byte[] Data)
    {
        public bool Downloaded { get; set; }
    }
    /// <summary>Stays known after the session ends, so its materials can still be read.</summary>
    private sealed class Lesson
    {
        public string Id = NewId(), Token = NewToken(), Code = "";
        public long Revision, Sequence;
        public readonly List<Note> Messages = [];
        public readonly List<Material> Files = [];
        public Peer? Link;
    }

    /// <summary>Each change bumps the revision and pushes it on the session's link, read at send time so pushes never go backwards.</summary>
    private static void Changed(Lesson lesson)
    {
        lesson.Revision++;
        _ = lesson.Link?.Send(() => new { type = "lesson-revision", revision = Interlocked.Read(ref lesson.Revision) });
    }

    private async Task StudentAsync(WebSocket socket)
    {
        var student = new Peer(text => socket.SendAsync(Utf8.GetBytes(text), WebSocketMessageType.Text, true, default), socket);
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await socket.ReceiveAsync(buffer, _stop.Token);
                if (part.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                using var document = JsonDocument.Parse(message.ToArray());
                message.SetLength(0);
                var (root, type) = (document.RootElement, Text(document.RootElement, "type"));
                if (type == "register" && student.Code.Length == 0)
                {
                    lock (_gate)
                    {
                        do student.Code = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 6);
                        while (_students.ContainsKey(student.Code));
                        _students[student.Code] = student;
                    }
                    await student.Send(new { type = "registered", code = student.Code });
                }
                else if (type == "signal" && root.TryGetProperty("data", out var data) && student.Teacher is { } teacher)
                    await teacher.Send(new { type = "signal", data });
            }
            if (socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }
        catch (Exception) { } // dropped socket, bad message or server stop
        finally
        {
            Peer? teacher;
            lock (_gate)
            {
                _students.Remove(student.Code);
                (teacher, student.Teacher) = (student.Teacher, null);
            }
            if (teacher is not null)
            {
                await teacher.Send(new { type = "session-ended", reason = "student-left" });
                teacher.Close();
            }
        }
    }

    private async Task TeacherJoinAsync(JsonElement r, Peer link, StreamReader reader, CancellationToken token)
    {
        object? error = null;
        Peer? student = null;
        var lesson = new Lesson { Code = StudentCode(Text(r, "code")), Link = link };
        static object Error(string code, string message, int? retryAfterSeconds = null) => new { type = "error", code, message, retryAfterSeconds };
        lock (_gate)
        {
            var account = Live(Text(r, "sessionToken"));
            int wait = account is null ? 0 : Blocked("code|" + account.Login);
            if (account is null) error = Error("unauthorized", "Sesja nauczyciela wygasła. Zaloguj się ponownie.");
            else if (wait > 0) error = Error("code-attempts-blocked", $"Zbyt wiele błędnych kodów uczniów. Spróbuj ponownie za {Minutes(wait)} min.", wait);
            else if (!_students.TryGetValue(lesson.Code, out student))
            {
                error = Error("unknown-code", "Nie znaleziono ucznia o podanym kodzie.");
                if (Failure("code|" + account.Login, 10)) Log("code-attempts-blocked", account, account.Login);
            }
            else if (student.Teacher is not null) error = Error("busy", "Uczeń jest już połączony z innym nauczycielem.", 30);
            else
            {
                Unlock("code|" + account.Login, false);
                student.Teacher = link;
                _lessons[lesson.Id] = lesson;
                Log("student-connection-started", account, $"{Text(r, "name")} ({lesson.Code})");
            }
        }
        if (error is not null || student is null)
        {
            await link.Send(error!);
            return;
        }
        await link.Send(() => new { type = "joined", sessionId = lesson.Id, lessonToken = lesson.Token, lessonRevision = Interlocked.Read(ref lesson.Revision), iceServers = Array.Empty<object>() });
        await student.Send(new { type = "teacher-joined", sessionId = lesson.Id, name = Text(r, "name") ?? "" });
        try
        {
            while (await reader.ReadLineAsync(token) is { } line)
            {
                using var document = JsonDocument.Parse(line);
                if (Text(document.RootElement, "type") == "signal" && document.RootElement.TryGetProperty("data", out var data))
                    await student.Send(new { type = "signal", data });
            }
        }
        finally
        {
            bool mine;
            lock (_gate)
            {
                lesson.Link = null;
                if (mine = student.Teacher == link) student.Teacher = null;
            }
            if (mine) await student.Send(new { type = "session-ended", reason = "teacher-left" });
        }
    }

    private static string StudentCode(string? code) => (code ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
    private Lesson? FindLesson(JsonElement r)
        => _lessons.TryGetValue(Text(r, "sessionId") ?? "", out var lesson) && lesson.Code == StudentCode(Text(r, "code")) && lesson.Token == Text(r, "token") ? lesson : null;

    private async Task LessonAsync(JsonElement r, StreamReader reader, StreamWriter writer, CancellationToken token)
    {
        Lesson? lesson;
        lock (_gate) lesson = FindLesson(r);
        if (lesson is null) { await Write(writer, No("Sesja lekcji wygasła lub dane dostępu są nieprawidłowe."), token); return; }
        switch (Text(r, "action"))
        {
            case "list":
                await writer.WriteLineAsync(Reply(() => r.TryGetProperty("revision", out var revision) && revision.TryGetInt64(out var seen) && seen == lesson.Revision
                    ? new { success = true, unchanged = true }
                    : (object)new { success = true, revision = lesson.Revision, sequence = lesson.Sequence, messages = lesson.Messages, files = lesson.Files }).AsMemory(), token);
                break;
            case "message":
                var text = Text(r, "text") ?? "";
                await writer.WriteLineAsync(Reply(() =>
                {
                    if (text.Trim().Length == 0 || text.Length > 1000) return No("Wiadomość musi mieć od 1 do 1000 znaków.");
                    lesson.Messages.Add(new(++lesson.Sequence, text, DateTime.UtcNow));
                    Changed(lesson);
                    return Ok("Wysłano wiadomość.");
                }).AsMemory(), token);
                break;
            case "upload": await UploadAsync(lesson, r, reader, writer, token); break;
            case "download": await DownloadAsync(lesson, r, reader, writer, token); break;
            default: await Write(writer, No("Nieznana operacja materiałów."), token); break;
        }
    }

    /// <summary>
    /// After the first reply the file comes as Base64 blocks of up to 32 KiB of bytes each, with no
    /// separators; one copy is kept and listed in every valid recipient's session.
    /// </summary>
    private async Task UploadAsync(Lesson lesson, JsonElement r, StreamReader reader, StreamWriter writer, CancellationToken token)
    {
        string name = Path.GetFileName(Text(r, "name") ?? ""), sha = (Text(r, "sha256") ?? "").ToUpperInvariant();
        long size = r.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0;
        var others = r.TryGetProperty("replaces", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToArray() : [];
        string? error = name.Length is 0 or > 255 ? "Nieprawidłowa nazwa pliku."
            : size is < 1 or > 10_000_000 ? "Plik musi mieć od 1 bajta do 10 MB."
            : sha.Length != 64 || !sha.All(char.IsAsciiHexDigit) ? "Nieprawidłowa suma SHA-256."
            : others.Length > 29 ? "Wybierz od 1 do 30 odbiorców." : null;
        if (error is not null) { await Write(writer, No(error), token); return; }
        await Write(writer, new { success = true }, token);
        var data = new byte[size];
        var chars = new char[(Chunk + 2) / 3 * 4];
        for (int position = 0; position < size;)
        {
            int count = (int)Math.Min(Chunk, size - position), encoded = 4 * ((count + 2) / 3);
            if (await reader.ReadBlockAsync(chars.AsMemory(0, encoded), token) != encoded) return;
            if (!Convert.TryFromBase64Chars(chars.AsSpan(0, encoded), data.AsSpan(position, count), out int bytes) || bytes != count)
            {
                await Write(writer, No("Niepoprawny blok pliku."), token);
                return;
            }
            position += count;
        }
        if (Convert.ToHexString(SHA256.HashData(data)) != sha) { await Write(writer, No("Błędna suma SHA-256. Plik nie został udostępniony."), token); return; }
        await writer.WriteLineAsync(Reply(() =>
        {
            var id = NewId();
            var recipients = others.Select(FindLesson).Prepend(lesson).OfType<Lesson>().Distinct().ToList();
            foreach (var recipient in recipients)
            {
                recipient.Files.Add(new(id, name, size, sha, ++recipient.Sequence, data));
                Changed(recipient);
            }
            return new { success = true, message = "Udostępniono plik.", deliveredSessionIds = recipients.Select(x => x.Id) };
        }).AsMemory(), token);
    }

    /// <summary>Header, the Base64 blocks, then the client's "ACK" marks the file downloaded.</summary>
    private async Task DownloadAsync(Lesson lesson, JsonElement r, StreamReader reader, StreamWriter writer, CancellationToken token)
    {
        Material? file;
        lock (_gate) file = lesson.Files.Find(f => f.Id == Text(r, "fileId"));
        if (file is null) { await Write(writer, No("Nie znaleziono pliku. Odśwież listę."), token); return; }
        await Write(writer, new { success = true, id = file.Id, size = file.Size, sha256 = file.Sha256 }, token);
        for (int position = 0; position < file.Data.Length; position += Chunk)
            await writer.WriteAsync(Convert.ToBase64String(file.Data, position, Math.Min(Chunk, file.Data.Length - position)).AsMemory(), token);
        var ack = new char[3];
        if (await reader.ReadBlockAsync(ack.AsMemory(), token) != 3 || new string(ack) != "ACK") return;
        await writer.WriteLineAsync(Reply(() =>
        {
            file.Downloaded = true;
            Changed(lesson);
            return Ok("Potwierdzono pobranie.");
        }).AsMemory(), token);
    }
}
