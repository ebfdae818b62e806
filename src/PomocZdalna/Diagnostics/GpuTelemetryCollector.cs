/*
 * Samples the Windows PDH "GPU Engine" utilization counters every five seconds on a background
 * task and logs one aggregated metric per sample. Start launches the loop at most once. The loop
 * opens the query, takes a baseline collection, then calls Sample on each tick. Sample sums 3D,
 * encode and decode usage, picks out the current process by its pid, and ranks processes by 3D
 * plus encode. DisposeAsync cancels the shared token and awaits the loop, whose finally block
 * closes the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
namespace PomocZdalna.Diagnostics;

internal sealed class GpuTelemetryCollector : IAsyncDisposable
{
    private const uint PdhFmtDouble = 0x0000_0200;
    /// <summary>
    /// This is the status Sample expects from its sizing call, when no buffer is passed.
    /// </summary>
    private const uint PdhMoreData = 0x8000_07D2;
    /// <summary>
    /// If the sizing call reports more than this, the sample is skipped.
    /// </summary>
    private const int MaximumBufferBytes = 4 * 1024 * 1024;
    private readonly CancellationTokenSource _cts = new();
    private Task? _worker;
    /// <summary>
    /// This flag is 0 until Start claims it atomically.
    /// </summary>
    private int _started;

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQuery", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);
    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounterW", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(nint query, string counterPath, nint userData, out nint counter);
    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    private static extern uint PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW")]
    private static extern uint PdhGetFormattedCounterArray(nint counter, uint format, ref uint bufferSize, ref uint itemCount, nint itemBuffer);
    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    private static extern uint PdhCloseQuery(nint query);

    public void Start()
    {
        // Only the first call starts the worker, and later calls do nothing.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _worker = Task.Run(CollectLoopAsync);
        }
    }

    private async Task CollectLoopAsync()
    {
        nint query = 0;
        try
        {
            var rc = PdhOpenQuery(null, 0, out query);
            if (rc != 0) throw new InvalidOperationException("PDH open: " + rc.ToString("X8"));
            const string path =
                @"\GPU Engine(*)\Utilization Percentage";
            rc = PdhAddEnglishCounter(query, path, 0, out var counter);
            if (rc != 0) throw new InvalidOperationException("PDH counter: " + rc.ToString("X8"));
            // Utilization is a rate counter, so this baseline collection is what gives the first
            // tick a value to compare against.
            if (PdhCollectQueryData(query) != 0) throw new InvalidOperationException("PDH first sample failed");
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            // When DisposeAsync cancels, WaitForNextTickAsync throws OperationCanceledException,
            // and the empty catch below ends the loop quietly.
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                if (PdhCollectQueryData(query) != 0) throw new InvalidOperationException("PDH sample failed");
                Sample(counter);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any PDH failure ends the loop for good, with one warning and no retry.
            AppLogger.Warning("telemetry-gpu", "Liczniki GPU niedostępne; wstrzymano tylko pomiar GPU.", new { ex.GetType().Name, ex.Message });
        }
        finally
        {
            // The query stays 0 if opening failed, so a handle is closed only if one was obtained.
            if (query != 0) PdhCloseQuery(query);
        }
    }

    private static void Sample(nint counter)
    {
        uint bufferBytes = 0, itemCount = 0;
        // Passing a null buffer with size 0 asks PDH for the needed byte count. Any status other
        // than PdhMoreData, or a size of 0 or above the cap, skips this tick.
        var status = PdhGetFormattedCounterArray(counter, PdhFmtDouble, ref bufferBytes, ref itemCount, 0);
        if (status != PdhMoreData || bufferBytes == 0 || bufferBytes > MaximumBufferBytes) return;
        var buffer = Marshal.AllocHGlobal(checked((int)bufferBytes));
        try
        {
            status = PdhGetFormattedCounterArray(counter, PdhFmtDouble, ref bufferBytes, ref itemCount, buffer);
            // A non-zero status on the real call drops the sample.
            if (status != 0) return;
            double renderer3d = 0, encode = 0, decode = 0, currentRenderer = 0, currentEncode = 0, maxEngine = 0;
            var samples = 0;
            var currentPrefix = "pid_" + Environment.ProcessId + "_";
            var itemSize = Marshal.SizeOf<FormattedItem>();
            // This stops reads past the buffer: on 64-bit an item is 24 bytes, so 10 items need
            // 240 bytes.
            if (itemCount * (ulong)itemSize > bufferBytes) return;
            var perProcess = new Dictionary<int, GpuProcessUsage>();
            for (uint i = 0; i < itemCount; i++)
            {
                var item = Marshal.PtrToStructure<FormattedItem>(IntPtr.Add(buffer, checked((int)i * itemSize)));
                // Skipped items do not count toward samples or any total.
                if (item.Value.Status > 1 || double.IsNaN(item.Value.DoubleValue) || double.IsInfinity(item.Value.DoubleValue)) continue;
                var name = Marshal.PtrToStringUni(item.Name) ?? "";
                // Negative readings are clamped to 0 before summing. Totals add up all engines and
                // can exceed 100.
                var value = Math.Max(0, item.Value.DoubleValue);
                maxEngine = Math.Max(maxEngine, value);
                samples++;
                // The current process is matched by its "pid_<id>_" prefix anywhere in the
                // instance name.
                var current = name.Contains(currentPrefix, StringComparison.OrdinalIgnoreCase);
                var is3d = name.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase);
                var isEncode = name.Contains("engtype_VideoEncode", StringComparison.OrdinalIgnoreCase);
                if (is3d)
                {
                    renderer3d += value;
                    if (current) currentRenderer += value;
                }
                if (isEncode)
                {
                    encode += value;
                    if (current) currentEncode += value;
                }
                if (name.Contains("engtype_VideoDecode", StringComparison.OrdinalIgnoreCase)) decode += value;
                // For "pid_1234_x", start moves from 0 to 4, end is 8, and the span "1234" gives
                // 1234. Decode is counted only in its total and never per process.
                var start = name.IndexOf("pid_", StringComparison.OrdinalIgnoreCase);
                if (start >= 0 && (is3d || isEncode))
                {
                    start += 4;
                    var end = name.IndexOf('_', start);
                    if (end > start && int.TryParse(name.AsSpan(start, end - start), out var pid))
                    {
                        if (!perProcess.TryGetValue(pid, out var usage))
                        {
                            usage = new GpuProcessUsage { Pid = pid };
                            perProcess.Add(pid, usage);
                        }
                        if (is3d) usage.ThreeD += value;
                        if (isEncode) usage.Encode += value;
                    }
                }
            }
            // Nothing is logged when every item was skipped. Instances counts the accepted items.
            // TopProcesses keeps the six processes with the highest 3D plus encode.
            if (samples > 0)
                AppLogger.SystemMetric("gpu-engine-pdh", new
                {
                    Reason = "PDH_GPU_Engine",
                    Samples = 5,
                    Renderer3DPercent = Math.Round(renderer3d, 2),
                    EncodePercent = Math.Round(encode, 2),
                    DecodePercent = Math.Round(decode, 2),
                    CurrentProcess3DPercent = Math.Round(currentRenderer, 2),
                    CurrentProcessEncodePercent = Math.Round(currentEncode, 2),
                    MaxEnginePercent = Math.Round(maxEngine, 2),
                    Instances = samples,
                    TopProcesses = perProcess.Values.OrderByDescending(p => p.ThreeD + p.Encode).Take(6).Select(p => new { p.Pid, ThreeDPercent = Math.Round(p.ThreeD, 2), EncodePercent = Math.Round(p.Encode, 2) }).ToArray(),
                    Note = "GPU: suma silnikow; WebView2 dziala w odrebnych procesach."
                });
        }
        finally
        {
            // This also runs on each early return after allocation, so the buffer is always freed.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Accumulates one pid's 3D and encode sums within a single Sample call.
    /// </summary>
    private sealed class GpuProcessUsage
    {
        public int Pid { get; init; }
        public double ThreeD { get; set; }
        public double Encode { get; set; }
    }

    /// <summary>
    /// Mirrors PDH's formatted counter item, a name pointer followed by the value, so the field
    /// order must match the native layout.
    /// </summary>
    private struct FormattedItem
    {
        public nint Name;
        public FormattedValue Value;
    }
    /// <summary>
    /// Mirrors PDH's counter value: a status, then the union, of which only the double member is
    /// read.
    /// </summary>
    private struct FormattedValue
    {
        public uint Status;
        public double DoubleValue;
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling wakes the timer wait, and awaiting the worker lets the query close before the
        // token source is disposed.
        _cts.Cancel();
        if (_worker is not null)
        {
            try { await _worker; }
            catch (OperationCanceledException) { }
        }
        _cts.Dispose();
    }
}
