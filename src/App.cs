using System.Windows;
using PomocZdalna.Diagnostics;

namespace PomocZdalna.Nauczyciel;

public partial class App : Application
{
    private ProcessTelemetryCollector? _processTelemetry;
    private GpuTelemetryCollector? _gpuTelemetry;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The logger starts first so every later startup step can write to it.
        AppLogger.Initialize("Nauczyciel");
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppLogger.Info("wpf", "Uruchamianie aplikacji nauczyciela.", new { args = e.Args, shutdown = ShutdownMode.ToString() });
        _processTelemetry = new ProcessTelemetryCollector("nauczyciel", TimeSpan.FromSeconds(2));
        _processTelemetry.Start();
        _gpuTelemetry = new GpuTelemetryCollector();
        _gpuTelemetry.Start();
        base.OnStartup(e);
        var window = new AuthPreviewWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        AppLogger.Warning("wpf-session-ending", "Windows kończy sesję użytkownika.", new
        {
            reason = e.ReasonSessionEnding.ToString(),
            cancel = e.Cancel,
        });
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLogger.Info("wpf", "Zamykanie aplikacji nauczyciela.", new { exitCode = e.ApplicationExitCode });
        DispatcherUnhandledException -= App_DispatcherUnhandledException;
        if (_gpuTelemetry is not null)
        {
            // OnExit cannot await, so disposal blocks here. A failure is logged, the field is
            // cleared either way, and process telemetry still stops.
            try { _gpuTelemetry.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            catch (Exception exception) { AppLogger.Warning("telemetry-gpu", "Zamykanie pomiaru GPU nie powiodło się.", new { exception = exception.GetType().Name }); }
            finally { _gpuTelemetry = null; }
        }
        if (_processTelemetry is not null)
        {
            try { _processTelemetry.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            catch (Exception exception) { AppLogger.Error("telemetry-system", "Nie udało się poprawnie zatrzymać telemetrii procesu nauczyciela.", exception); }
            finally { _processTelemetry = null; }
        }
        // The logger shuts down only after both collectors stop, so errors from their disposal are
        // still written.
        AppLogger.Shutdown();
        base.OnExit(e);
    }

    private static void App_DispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Handled stays false, so the exception is only logged and WPF's default handling still
        // ends the app.
        AppLogger.Error("dispatcher-unhandled-exception", "Wystąpił nieobsłużony wyjątek na wątku interfejsu nauczyciela.", e.Exception);
    }
}
