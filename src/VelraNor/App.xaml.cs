/*
 * Hooks three global error events at startup so that UI-thread, background-thread and
 * unobserved-task failures all reach LogUnhandledException. That method prints the error and
 * records an Error entry under "Application", named after the failing source.
 */
using System;
using System.Windows;

namespace VelraNor
{
    public partial class App : Application
    {
        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogUnhandledException(e.Exception, "UI thread");
            // Marking the exception as handled stops WPF from shutting the app down after a
            // UI-thread exception.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case the cast gives null, which is
            // logged as "Unknown error".
            LogUnhandledException(e.ExceptionObject as Exception, "Background thread");
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogUnhandledException(e.Exception, "Unobserved task");
            e.SetObserved();
        }

        private void LogUnhandledException(Exception? ex, string source)
        {
            Console.WriteLine($"Exception non gérée ({source}) : {ex}");
            // The null-conditional call skips the database record while DatabaseManager is null,
            // so only the console line is written.
            Flow.DatabaseManager?.LogProcessedFile(
                "Application",
                source,
                new LogEntry(
                    ex?.ToString() ?? "Unknown error",
                    LogEntry.LogLevel.Error
                )
            );
        }
    }
}
