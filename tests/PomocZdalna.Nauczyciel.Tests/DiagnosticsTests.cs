/*
 * Checks the teacher app's diagnostics. The archive built after logging must hold the log files,
 * the given lesson report verbatim and a status listing of which files were included and which
 * were absent, and a report over 128 KiB must be refused. The server certificate check must accept
 * only a certificate whose SHA-256 matches the pinned environment value. Parallel test runs are
 * turned off for the assembly because these tests and StandInServer change the same process-wide
 * environment variables.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PomocZdalna.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PomocZdalna.Nauczyciel.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void ArchiveHoldsTheLoggedFilesTheReportAndTheMissingOnes()
    {
        // One info entry and one system metric give two files that the status must list as
        // included; this test writes no metrics, so the metrics file must show as missing.
        AppLogger.Initialize("Nauczyciel");
        AppLogger.Info("test", "Wpis testowy.", new { uczen = "ABC123" });
        AppLogger.SystemMetric("process-test", new { CpuPercent = 1.5 });

        var report = "{\"lekcja\":\"test\"}";
        using var zip = new ZipArchive(new MemoryStream(TeacherDiagnosticsArchive.Create(report)));
        // Reads one archive entry as text; a missing entry throws at the null-forgiving access
        // instead of failing an assertion.
        string Entry(string name)
        {
            using var reader = new StreamReader(zip.GetEntry(name)!.Open());
            return reader.ReadToEnd();
        }

        // The payload object is expected compact and right after the message, with its property
        // name unchanged.
        Assert.Contains("[INFO] test: Wpis testowy. {\"uczen\":\"ABC123\"}", Entry("Nauczyciel.log"));
        Assert.Contains("\"name\":\"process-test\"", Entry("Nauczyciel-system.jsonl"));
        Assert.Equal(report, Entry("zestawienie-lekcji.json"));
        var status = Entry("status.txt");
        Assert.Contains("included=Nauczyciel.log;bytes=", status);
        Assert.Contains("included=Nauczyciel-system.jsonl;bytes=", status);
        Assert.Contains("missing=Nauczyciel-metryki.jsonl", status);
    }

    [Fact]
    public void ArchiveRefusesAReportOver128KiB()
    {
        // 128 * 1024 + 1 = 131073 characters of 'x' is one over 128 KiB counted either in
        // characters or in UTF-8 bytes, since 'x' is one byte.
        Assert.Throws<InvalidDataException>(() => TeacherDiagnosticsArchive.Create(new string('x', 128 * 1024 + 1)));
    }

    [Fact]
    public void ServerCertificateIsAcceptedOnlyWhenItsHashIsPinned()
    {
        // Each call makes a fresh key and a self-signed certificate valid from a day ago to a day
        // ahead, so the two certificates differ in raw bytes and therefore in hash.
        static X509Certificate2 Make(string name)
        {
            using var key = RSA.Create(2048);
            return new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }
        using var pinned = Make("pinned");
        using var other = Make("other");
        // The old value is restored in finally because StandInServer sets the same variable for
        // the other test classes.
        var previous = Environment.GetEnvironmentVariable("ASYSTA_SERWER_SHA256");
        Environment.SetEnvironmentVariable("ASYSTA_SERWER_SHA256", Convert.ToHexString(SHA256.HashData(pinned.RawData)));
        try
        {
            // Both calls report a chain error, as a self-signed certificate gives, so only the
            // pinned hash decides between accept and reject.
            Assert.True(SignalClient.ValidateServerCertificate(this, pinned, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(SignalClient.ValidateServerCertificate(this, other, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }
        finally { Environment.SetEnvironmentVariable("ASYSTA_SERWER_SHA256", previous); }
    }
}
