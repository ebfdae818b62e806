/*
 * Runs a background loop that, once started, wakes every interval, refreshes this process's
 * counters and writes one record named "process-" plus the given name through
 * AppLogger.SystemMetric. The CPU figure comes from the change in total processor time between two
 * ticks. Only the first call to Start launches the loop. DisposeAsync cancels the token, waits for
 * the loop to finish and only then disposes the token source. A failure other than cancellation
 * ends sampling after one warning entry.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
namespace PomocZdalna.Diagnostics;

/// <summary>
/// Samples this process (CPU share, memory, threads, handles) every interval into
/// AppLogger.SystemMetric until disposed.
/// </summary>
internal sealed class ProcessTelemetryCollector : IAsyncDisposable
{
    private readonly string _name;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();
    private Task? _worker;
    private int _started;

    public ProcessTelemetryCollector(string name, TimeSpan interval)
    {
        _name = name;
        _interval = interval;
    }

    public void Start()
    {
        // Only the caller that swaps 0 for 1 starts the loop, so repeated or concurrent calls to
        // Start never launch a second worker.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _worker = Task.Run(CollectLoopAsync);
        }
    }

    private async Task CollectLoopAsync()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // The baseline is taken before the first tick, so the first sample already covers a
            // full interval.
            var lastCpu = process.TotalProcessorTime;
            var lastTime = Stopwatch.GetTimestamp();
            using var timer = new PeriodicTimer(_interval);
            // Cancelling the token makes this wait throw OperationCanceledException, which the
            // first catch swallows so that disposal ends the loop quietly.
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                // Process caches most of the values it reports, and Refresh discards them so each
                // tick reads fresh memory, thread and handle figures.
                process.Refresh();
                var cpu = process.TotalProcessorTime;
                var now = Stopwatch.GetTimestamp();
                // CPU share of the whole machine over the last interval, 0 to 100.
                var elapsed = Stopwatch.GetElapsedTime(lastTime, now).TotalMilliseconds;
                // With 4 processors, 1000 ms elapsed and 500 ms of new CPU time, the result is 500
                // / 1000 / 4 × 100 = 12.5. A zero interval gives 0 rather than a division by zero.
                var cpuPercent = elapsed > 0 ? (cpu - lastCpu).TotalMilliseconds / elapsed / Environment.ProcessorCount * 100 : 0;
                lastCpu = cpu;
                lastTime = now;
                AppLogger.SystemMetric("process-" + _name, new
                {
                    CpuPercent = Math.Round(cpuPercent, 2),
                    WorkingSetMb = Math.Round(process.WorkingSet64 / 1048576.0, 1),
                    PrivateMb = Math.Round(process.PrivateMemorySize64 / 1048576.0, 1),
                    ManagedMb = Math.Round(GC.GetTotalMemory(false) / 1048576.0, 1),
                    Threads = process.Threads.Count,
                    Handles = process.HandleCount,
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // This runs once and the loop has already ended, so no further samples are written for
            // this collector.
            AppLogger.Warning("telemetry-system", "Pomiar procesu niedostępny; wstrzymano pomiar procesu.", new { ex.GetType().Name, ex.Message });
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first releases the loop's pending wait. Awaiting the worker before disposing
        // _cts keeps the loop from touching a disposed source.
        _cts.Cancel();
        if (_worker is not null)
        {
            try { await _worker; }
            catch (OperationCanceledException) { }
        }
        _cts.Dispose();
    }
}
