using System;
using System.Windows;
using PomocZdalna.Diagnostics;

namespace PomocZdalna.Nauczyciel
{
    /// <summary>
    /// Logika interakcji dla klasy App.xaml.
    /// </summary>
    public partial class App : Application
    {
        private ProcessTelemetryCollector? _processTelemetry;

        protected override void OnStartup(StartupEventArgs e)
        {
            AppLogger.Initialize("Nauczyciel");
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            AppLogger.Info("wpf", "Uruchamianie aplikacji nauczyciela.", new
            {
                e.Args,
                ShutdownMode = ShutdownMode.ToString()
            });

            _processTelemetry = new ProcessTelemetryCollector("nauczyciel", TimeSpan.FromSeconds(2));
            _processTelemetry.Start();

            base.OnStartup(e);
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            AppLogger.Warning("wpf-session-ending", "Windows kończy sesję użytkownika.", new
            {
                Reason = e.ReasonSessionEnding.ToString(),
                e.Cancel
            });

            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            AppLogger.Info("wpf", "Zamykanie aplikacji nauczyciela.", new { e.ApplicationExitCode });
            DispatcherUnhandledException -= App_DispatcherUnhandledException;

            if (_processTelemetry is not null)
            {
                try
                {
                    _processTelemetry.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("telemetry-system", "Nie udało się poprawnie zatrzymać telemetrii procesu nauczyciela.", ex);
                }
                finally
                {
                    _processTelemetry = null;
                }
            }

            AppLogger.Shutdown();
            base.OnExit(e);
        }

        private static void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Error(
                "dispatcher-unhandled-exception",
                "Wystąpił nieobsłużony wyjątek na wątku interfejsu nauczyciela.",
                e.Exception);
        }
    }
}
