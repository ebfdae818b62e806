using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PomocZdalna.Diagnostics;

/// <summary>
/// Per-run log of the app: "{app}.log" for events and "{app}-system.jsonl" for system metrics, in
/// a session folder under the user's local application data. Safe from any thread; every call
/// before Initialize or after Shutdown does nothing.
/// </summary>
internal static class AppLogger
{
    private static readonly object Gate = new();
    private static StreamWriter? _log;
    private static StreamWriter? _system;

    internal static string SessionFolder { get; private set; } = "";

    internal static void Initialize(string app)
    {
        lock (Gate)
        {
            if (_log is not null) return;
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AsystaZdalna",
                "Logi",
                $"{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}");
            Directory.CreateDirectory(folder);
            _log = Open(Path.Combine(folder, app + ".log"));
            _system = Open(Path.Combine(folder, app + "-system.jsonl"));
            SessionFolder = folder;
        }
    }

    // Readers such as the diagnostics archive may open the files while they are written.
    private static StreamWriter Open(string path) => new(
        new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
        new UTF8Encoding(false)) { AutoFlush = true };

    internal static void Info(string category, string message, object? data) => Write("INFO", category, message, data);
    internal static void Warning(string category, string message, object? data) => Write("WARN", category, message, data);

    internal static void Error(string category, string message, Exception? error)
        => Write("ERROR", category, message, error is null ? null : new { type = error.GetType().FullName, error.Message, stack = error.StackTrace });

    internal static void SystemMetric(string name, object data)
    {
        lock (Gate)
            _system?.WriteLine(Serialize(new { utc = DateTimeOffset.UtcNow, name, data }));
    }

    private static void Write(string level, string category, string message, object? data)
    {
        lock (Gate)
            _log?.WriteLine($"{DateTimeOffset.UtcNow:O} [{level}] {category}: {message}" + (data is null ? "" : " " + Serialize(data)));
    }

    // A value that cannot be serialized is logged by its type name rather than lost with the entry.
    private static string Serialize(object data)
    {
        try { return JsonSerializer.Serialize(data); }
        catch (Exception error) { return $"{{\"unserializable\":\"{error.GetType().Name}\"}}"; }
    }

    internal static void Shutdown()
    {
        lock (Gate)
        {
            _log?.Dispose();
            _system?.Dispose();
            _log = _system = null;
        }
    }
}
