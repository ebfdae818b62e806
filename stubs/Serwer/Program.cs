// Stand-in server for local runs and tests: not the real server.
// Usage: dotnet run -- [tlsPort=8888] [httpPort=8890] [seed.json]
using System.Runtime.InteropServices;
using PomocZdalna.Serwer;

int tlsPort = args.Length > 0 ? int.Parse(args[0]) : 8888, httpPort = args.Length > 1 ? int.Parse(args[1]) : 8890;
await using var server = await SerwerZastepczy.StartAsync(tlsPort, httpPort, args.Length > 2 ? args[2] : null);
Console.WriteLine($"Serwer zastępczy (TLS): 127.0.0.1:{server.TlsPort}");
Console.WriteLine($"ASYSTA_SERWER=127.0.0.1:{server.TlsPort}");
Console.WriteLine($"ASYSTA_SERWER_SHA256={server.CertificateSha256}");
Console.WriteLine($"Strona ucznia: http://127.0.0.1:{server.HttpPort}/");
Console.WriteLine("Ctrl+C kończy pracę.");
var stop = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.TrySetResult(); });
await stop.Task;
