/*
 * Builds an in-memory ZIP of the current session's known log files, the caller's lesson report and
 * a status.txt listing what was included or missing. Log files are opened with sharing flags so
 * the logger can keep writing and deleting while they are copied. The whole archive is refused if
 * it exceeds 24 MiB after compression.
 */
using System.IO;

namespace PomocZdalna.Nauczyciel;

internal static class TeacherDiagnosticsArchive
{
	internal const int MaximumArchiveBytes = 24 * 1024 * 1024;
	internal const int ChunkBytes = 24 * 1024;
	private static readonly string[] LogNames =
	[
		"Nauczyciel.log",
		"Nauczyciel-metryki.jsonl",
		"Nauczyciel-system.jsonl",
		"Nauczyciel-pipeline.jsonl",
		"Nauczyciel-klatki-probki.jsonl",
		"sesja.json",
		"podsumowanie.json"
	];

	public static byte[] Create(string reportJson)
	{
		// The limit counts UTF-8 bytes. For example, 100,000 two-byte Polish letters make 200,000
		// bytes, above 131,072, and are rejected.
		if (System.Text.Encoding.UTF8.GetByteCount(reportJson) > 128 * 1024)
			throw new InvalidDataException("Zestawienie lekcji jest zbyt duze.");
		var folder = PomocZdalna.Diagnostics.AppLogger.SessionFolder;
		var status = new System.Text.StringBuilder();
		status.AppendLine("Asysta Zdalna - diagnostyka nauczyciela, cala lekcja");
		status.AppendLine("utc=" + DateTimeOffset.UtcNow.ToString("O"));
		status.AppendLine("archiveContainsFullAvailableFiles=true");
		status.AppendLine("note=Aktywne logi moga zawierac wpisy oczekujace na zapis.");
		using var stream = new MemoryStream();
		using (var archive = new System.IO.Compression.ZipArchive(
			stream,
			System.IO.Compression.ZipArchiveMode.Create,
			leaveOpen: true))
		{
			if (Directory.Exists(folder))
			{
				foreach (var name in LogNames)
				{
					var path = Path.Combine(folder, name);
					if (!File.Exists(path))
					{
						status.AppendLine("missing=" + name);
						continue;
					}
					using var source = new FileStream(
						path,
						FileMode.Open,
						FileAccess.Read,
						FileShare.ReadWrite | FileShare.Delete);
					// Length is captured once, so bytes appended during the copy are left out. If
					// the file shrinks, Read returns 0 and the copy throws EndOfStreamException.
					var length = source.Length;
					if (length > 16 * 1024 * 1024)
						throw new IOException("Zbyt duzy plik diagnostyki: " + name);
					using var target = archive.CreateEntry(
						name,
						System.IO.Compression.CompressionLevel.Fastest).Open();
					var buffer = new byte[64 * 1024];
					var remaining = length;
					while (remaining > 0)
					{
						var count = source.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
						if (count == 0) throw new EndOfStreamException("Przerwany odczyt: " + name);
						target.Write(buffer, 0, count);
						remaining -= count;
					}
					status.AppendLine("included=" + name + ";bytes=" + length);
				}
			}
			else
			{
				status.AppendLine("loggerDirectoryExists=false");
			}
			using (var target = archive.CreateEntry(
				"zestawienie-lekcji.json",
				System.IO.Compression.CompressionLevel.Fastest).Open())
			using (var writer = new StreamWriter(target, new System.Text.UTF8Encoding(false)))
				writer.Write(reportJson);
			// Written last so it includes every included and missing line added by the loop.
			using (var target = archive.CreateEntry(
				"status.txt",
				System.IO.Compression.CompressionLevel.Fastest).Open())
			using (var writer = new StreamWriter(target, new System.Text.UTF8Encoding(false)))
				writer.Write(status);
		}
		// Checked after the ZipArchive is disposed, since disposal writes the central directory
		// into the stream.
		if (stream.Length > MaximumArchiveBytes)
			throw new IOException("Archiwum nauczyciela przekracza 24 MiB.");
		return stream.ToArray();
	}
}
