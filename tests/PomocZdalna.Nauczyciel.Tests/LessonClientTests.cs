using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace PomocZdalna.Nauczyciel.Tests;

public class LessonClientTests(StandInServer server) : IClassFixture<StandInServer>, IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lekcja-").FullName;
    private readonly IProgress<int> _progress = new Progress<int>();

    public void Dispose() => Directory.Delete(_folder, true);

    private async Task<(StandInServer.Student Student, SignalClient Client)> JoinAsync(string name)
    {
        var student = await server.StudentAsync();
        return (student, await SignalClient.ConnectAsync(student.Code, name));
    }

    private string File(string name, int size)
    {
        var path = Path.Combine(_folder, name);
        System.IO.File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    [Fact]
    public async Task AMessageAndAFileReachOneStudentAndTheSameRevisionIsUnchanged()
    {
        var (student, client) = await JoinAsync("Ala");
        using var _ = student;
        await using var __ = client;
        var access = client.GetLessonAccess()!;
        var path = File("zadanie.pdf", 100_000);

        await LessonClient.MessageAsync(access, "Otwórzcie zeszyty", default);
        var delivered = await LessonClient.UploadAsync([access], path, _progress, default);

        Assert.Equal([access.SessionId], delivered);
        var list = (await LessonClient.ListAsync(access, -1, default))!;
        Assert.Equal("Otwórzcie zeszyty", Assert.Single(list.Messages).Text);
        var file = Assert.Single(list.Files);
        Assert.Equal(("zadanie.pdf", 100_000L), (file.Name, file.Size));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(path))), file.Sha256, ignoreCase: true);
        Assert.Null(await LessonClient.ListAsync(access, list.Revision, default));
    }

    [Fact]
    public async Task OneUploadReachesTwoStudents()
    {
        var (student1, client1) = await JoinAsync("Bartek");
        var (student2, client2) = await JoinAsync("Celina");
        using var _ = student1; using var __ = student2;
        await using var ___ = client1; await using var ____ = client2;
        var recipients = new[] { client1.GetLessonAccess()!, client2.GetLessonAccess()! };

        var delivered = await LessonClient.UploadAsync(recipients, File("karta.txt", 70_000), _progress, default);

        Assert.Equal(recipients.Select(x => x.SessionId).Order(), delivered.Order());
        Assert.Equal("karta.txt", Assert.Single((await LessonClient.ListAsync(recipients[1], -1, default))!.Files).Name);
    }

    [Fact]
    public async Task ADownloadWritesTheFileAndConfirmsIt()
    {
        var (student, client) = await JoinAsync("Darek");
        using var _ = student;
        await using var __ = client;
        var access = client.GetLessonAccess()!;
        var source = File("obraz.png", 80_000);
        await LessonClient.UploadAsync([access], source, _progress, default);
        var file = Assert.Single((await LessonClient.ListAsync(access, -1, default))!.Files);
        var destination = Path.Combine(_folder, "pobrany.png");

        Assert.True(await LessonClient.DownloadAsync(access, file, destination, _progress, default));

        Assert.Equal(System.IO.File.ReadAllBytes(source), System.IO.File.ReadAllBytes(destination));
        Assert.True(Assert.Single((await LessonClient.ListAsync(access, -1, default))!.Files).Downloaded);
        // The destination now exists, and a second download never overwrites it or leaves a part file.
        await Assert.ThrowsAsync<IOException>(() => LessonClient.DownloadAsync(access, file, destination, _progress, default));
        Assert.Single(Directory.GetFiles(_folder, "pobrany*"));
        Assert.Empty(Directory.GetFiles(_folder, "*.part"));
    }

    [Fact]
    public async Task ADownloadWhoseEntryChangedIsRefused()
    {
        var (student, client) = await JoinAsync("Ewa");
        using var _ = student;
        await using var __ = client;
        var access = client.GetLessonAccess()!;
        await LessonClient.UploadAsync([access], File("plan.csv", 5_000), _progress, default);
        var file = Assert.Single((await LessonClient.ListAsync(access, -1, default))!.Files);
        var destination = Path.Combine(_folder, "plan.csv.kopia");

        var error = await Assert.ThrowsAsync<IOException>(() => LessonClient.DownloadAsync(access, file with { Sha256 = new string('0', 64) }, destination, _progress, default));

        Assert.Contains("Odśwież listę", error.Message);
        Assert.False(System.IO.File.Exists(destination));
    }

    [Fact]
    public async Task UploadsOutsideTheLimitsAreRefusedBeforeSending()
    {
        var (student, client) = await JoinAsync("Franek");
        using var _ = student;
        await using var __ = client;
        var access = client.GetLessonAccess()!;

        await Assert.ThrowsAsync<IOException>(() => LessonClient.UploadAsync([access], File("duzy.zip", LessonClient.MaxFile + 1), _progress, default));
        await Assert.ThrowsAsync<IOException>(() => LessonClient.UploadAsync(Enumerable.Repeat(access, 31).ToArray(), File("lista.txt", 10), _progress, default));
        Assert.Empty((await LessonClient.ListAsync(access, -1, default))!.Files);
    }
}
