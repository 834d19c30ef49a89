/*
 * Starts the WPF launcher by first registering crash handlers that append to launcher_crash.log
 * and show a message box, then choosing a startup mode from the first command-line argument.
 * "--export-templates" writes templates and exits with code 0, or 1 on failure; "--preview" opens
 * a preview window; anything else opens the normal main window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace NewLauncherBRINOLIO
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Handlers are attached before any window is built, so exceptions thrown while
            // constructing MainWindow are logged too.
            AppDomain.CurrentDomain.UnhandledException += (s, args) => 
            {
                LogStartupError("UnhandledException", args.ExceptionObject as Exception);
            };

            this.DispatcherUnhandledException += (s, args) => 
            {
                LogStartupError("DispatcherUnhandledException", args.Exception);
                // Marking the exception handled keeps the launcher running after a UI-thread
                // error; otherwise WPF ends the process. With no window shown (an error while the
                // first one opens), nothing could ever close it, so the launcher shuts down.
                args.Handled = true;
                if (this.MainWindow?.IsVisible != true) Shutdown(1);
            };

            if (e.Args.Length > 0 && e.Args[0] == "--export-templates")
            {
                try
                {
                    // A relative path given on the command line is resolved against the current
                    // working directory, not the launcher folder.
                    string outputPath = e.Args.Length > 1
                        ? Path.GetFullPath(e.Args[1])
                        : Path.Combine(AppContext.BaseDirectory, "launcher_templates");
                    LauncherTemplateExporter.ExportAll(outputPath);
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "template-export-error.txt"), ex.ToString());
                    Shutdown(1);
                }

                // Shutdown only queues the exit, so this return is what keeps the export run from
                // creating a window.
                return;
            }

            if (e.Args.Length > 0 && e.Args[0] == "--preview")
            {
                var preview = new MainWindow(previewMode: true);
                // The second argument defaults to "original" when absent; the other two settings
                // are always the same in preview.
                preview.ConfigurePreview(
                    e.Args.Length > 1 ? e.Args[1] : "original",
                    "ready",
                    true);
                this.MainWindow = preview;
                preview.Show();
            }
            else
            {
                this.MainWindow = new MainWindow();
                this.MainWindow.Show();
            }

            base.OnStartup(e);
        }
        
        private static void LogStartupError(string source, Exception? ex)
        {
            // Failures while logging are swallowed so a handler never throws a second exception.
            try 
            {
                string logFile = Path.Combine(AppContext.BaseDirectory, "launcher_crash.log");
                string message = $"[{DateTime.Now}] {source} Exception: {ex?.ToString() ?? "Unknown"}\n";
                File.AppendAllText(logFile, message);
                MessageBox.Show("Launcher Startup Error:\n" + (ex?.Message), "MWRO", MessageBoxButton.OK, MessageBoxImage.Error);
            } catch {}
        }
    }
}
