/*
 * Starts the WPF application, which stays alive until shut down explicitly, and runs CenterApp on
 * startup. Unhandled exceptions are appended with a timestamp to a log file in the temp folder.
 * UI-thread exceptions are marked handled so the process keeps running, while other unhandled
 * exceptions are only logged.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CalnoZa {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) {
                LogCrash(e.ExceptionObject as Exception);
            };
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e) {
                LogCrash(e.Exception);
                // Marking the exception handled keeps the dispatcher running instead of ending the
                // application.
                e.Handled = true;
            };
            CenterApp center = new CenterApp();
            app.Startup += delegate { center.Run(args); };
            app.Run();
        }

        private static void LogCrash(Exception ex) {
            try {
                // Logging errors are swallowed so that crash handling itself cannot throw.
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calnoza-center-error.log");
                System.IO.File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (ex == null ? "unknown" : ex.ToString()) + "\r\n\r\n");
            } catch { }
        }
    }
}
