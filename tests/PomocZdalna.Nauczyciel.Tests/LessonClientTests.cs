using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace PomocZdalna.Nauczyciel.Tests;

public class LessonClientTests(StandInServer server) : IClassFixture<StandInServer>, IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lekcja-").FullName;
    /// <summary>
    /// No handler is attached, so progress reports go nowhere; it only fills the parameter.
    /// </summary>
    private readonly IProgress<int> _progress = new Progress<int>();

    public void Dispose() => Directory.Delete(_folder, true);

    private sealed record Joined(StandInServer.Student Student, SignalClient Client) : IAsyncDisposable
    {
        public LessonAccess Access => Client.GetLessonAccess()!;
        /// <summary>
        /// The teacher client is closed before the student socket it is joined to.
        /// </summary>
        public async ValueTask DisposeAsync() { await Client.DisposeAsync(); Student.Dispose(); }
    }

    private async Task<Joined> JoinAsync(string name)
    {
        var student = await server.StudentAsync();
        // Every join registers a new student, so each test and each recipient gets its own code.
        return new Joined(student, await SignalClient.ConnectAsync(student.Code, name));
    }

    private string File(string name, int size)
    {
        var path = Path.Combine(_folder, name);
        // Random bytes of exactly the given size make the size and SHA-256 checks meaningful. The
        // File method hides System.IO.File, hence the full name.
        System.IO.File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    [Fact]
    public async Task AMessageAndAFileReachOneStudentAndTheSameRevisionIsUnchanged()
    {
        await using var joined = await JoinAsync("Ala");
        var access = joined.Access;
        var path = File("zadanie.pdf", 100_000);

        await LessonClient.MessageAsync(access, "Otwórzcie zeszyty", default);
        var delivered = await LessonClient.UploadAsync([access], path, _progress, default);

        // UploadAsync gives back the session ids it delivered to; here that is the single
        // recipient.
        Assert.Equal([access.SessionId], delivered);
        // With -1 the full list comes back. Asking again with the revision it returned, and no
        // change since, gives null, as the last assertion checks.
        var list = (await LessonClient.ListAsync(access, -1, default))!;
        Assert.Equal("Otwórzcie zeszyty", Assert.Single(list.Messages).Text);
        var file = Assert.Single(list.Files);
        Assert.Equal(("zadanie.pdf", 100_000L), (file.Name, file.Size));
        // The hex hash is compared ignoring case, so upper- or lower-case hex both pass.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(path))), file.Sha256, ignoreCase: true);
        Assert.Null(await LessonClient.ListAsync(access, list.Revision, default));
    }

    [Fact]
    public async Task OneUploadReachesTwoStudents()
    {
        await using var bartek = await JoinAsync("Bartek");
        await using var celina = await JoinAsync("Celina");
        var recipients = new[] { bartek.Access, celina.Access };

        var delivered = await LessonClient.UploadAsync(recipients, File("karta.txt", 70_000), _progress, default);

        // Both sides are sorted because only the set of delivered sessions matters, not its order.
        Assert.Equal(recipients.Select(x => x.SessionId).Order(), delivered.Order());
        // The second recipient's own list shows the file, so one upload reached each student.
        Assert.Equal("karta.txt", Assert.Single((await LessonClient.ListAsync(recipients[1], -1, default))!.Files).Name);
    }

    [Fact]
    public async Task ADownloadWritesTheFileAndConfirmsIt()
    {
        await using var joined = await JoinAsync("Darek");
        var access = joined.Access;
        var source = File("obraz.png", 80_000);
        await LessonClient.UploadAsync([access], source, _progress, default);
        var file = Assert.Single((await LessonClient.ListAsync(access, -1, default))!.Files);
        var destination = Path.Combine(_folder, "pobrany.png");

        // After a true result the bytes must match the source and the entry must be marked as
        // downloaded.
        Assert.True(await LessonClient.DownloadAsync(access, file, destination, _progress, default));

        Assert.Equal(System.IO.File.ReadAllBytes(source), System.IO.File.ReadAllBytes(destination));
        Assert.True(Assert.Single((await LessonClient.ListAsync(access, -1, default))!.Files).Downloaded);
        // The destination now exists, and a second download never overwrites it or leaves a part file.
        await Assert.ThrowsAsync<IOException>(() => LessonClient.DownloadAsync(access, file, destination, _progress, default));
        // Exactly one file matches the destination name, so the failed second download left no
        // renamed copy.
        Assert.Single(Directory.GetFiles(_folder, "pobrany*"));
        Assert.Empty(Directory.GetFiles(_folder, "*.part"));
    }

    [Fact]
    public async Task ADownloadWhoseEntryChangedIsRefused()
    {
        await using var joined = await JoinAsync("Ewa");
        var access = joined.Access;
        await LessonClient.UploadAsync([access], File("plan.csv", 5_000), _progress, default);
        var file = Assert.Single((await LessonClient.ListAsync(access, -1, default))!.Files);
        var destination = Path.Combine(_folder, "plan.csv.kopia");

        // A hash of 64 zero hex digits cannot match the stored file, so the client must treat the
        // entry as changed.
        var error = await Assert.ThrowsAsync<IOException>(() => LessonClient.DownloadAsync(access, file with { Sha256 = new string('0', 64) }, destination, _progress, default));

        Assert.Contains("Odśwież listę", error.Message);
        // The refused download leaves no file at the destination.
        Assert.False(System.IO.File.Exists(destination));
    }

    [Fact]
    public async Task UploadsOutsideTheLimitsAreRefusedBeforeSending()
    {
        // The stand-in would refuse this token with its own message, so only the client's checks give these.
        var access = new LessonAccess("ABC123", "brak", "zly");

        // 0 and MaxFile + 1 lie just outside the allowed range, and each must give the same size
        // message.
        foreach (var size in new[] { 0, LessonClient.MaxFile + 1 })
            Assert.Equal("Plik musi mieć od 1 bajta do 10 MB.",
                (await Assert.ThrowsAsync<IOException>(() => LessonClient.UploadAsync([access], File($"plik{size}.zip", size), _progress, default))).Message);
        // 31 copies of one access are one over the 30 recipients allowed.
        Assert.Equal("Wybierz od 1 do 30 odbiorców.",
            (await Assert.ThrowsAsync<IOException>(() => LessonClient.UploadAsync(Enumerable.Repeat(access, 31).ToArray(), File("lista.txt", 10), _progress, default))).Message);
    }
}
