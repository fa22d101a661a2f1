/*
 * Starts the WPF application. It can force software rendering, then creates and shows the main
 * window. When the first argument starts with "--", it hides the window, hands all arguments to it
 * and shuts down with the returned exit code. Any startup exception goes to a log file under local
 * application data and to a message box, then the process exits with code 1.
 */
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WindowsApplication = System.Windows.Application;

namespace UpgradeRAR;

public partial class App
{
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        Diagnostic("Application startup entered");
        try
        {
            // Opt-in recovery path for the rare GPU drivers that prevent DWM from
            // compositing WPF's ordinary hardware surface. Normal installs retain
            // the hardware renderer.
            if (Environment.GetEnvironmentVariable("UPGRADERAR_SOFTWARE_RENDER") == "1")
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            // The render mode is set before the first window is created so that the window uses
            // it.
            Diagnostic("Creating MainWindow");
            var window = new MainWindow();
            Diagnostic("MainWindow created");
            MainWindow = window;
            window.Show();
            Diagnostic($"MainWindow shown; handle={new WindowInteropHelper(window).Handle}");
            // Only a leading "--" argument selects command mode; other arguments leave the window
            // open for normal use.
            if (e.Args.Length > 0 && e.Args[0].StartsWith("--", StringComparison.Ordinal))
            {
                window.Hide();
                Shutdown(await window.HandleShellCommandAsync(e.Args));
            }
        }
        catch (Exception exception)
        {
            Diagnostic(exception.ToString());
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Upgrade RAR");
            string log = Path.Combine(folder, "startup-error.log");
            // If the log cannot be written, the message shows a placeholder instead of a path, and
            // startup still ends with the error box.
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(log, exception.ToString());
            }
            catch { log = "(the diagnostic file could not be written)"; }
            MessageBox.Show("Upgrade RAR could not start. Diagnostic log: " + log + "\n\n" + exception.Message,
                "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Diagnostic($"Application exit code {e.ApplicationExitCode}");
        base.OnExit(e);
    }

    private static void Diagnostic(string message)
    {
        // Tracing is off unless this variable names a file; write failures are ignored so tracing
        // never stops startup.
        string? path = Environment.GetEnvironmentVariable("UPGRADERAR_DIAGNOSTIC_LOG");
        if (string.IsNullOrWhiteSpace(path)) return;
        try { File.AppendAllText(path, $"{DateTime.Now:O}  {message}{Environment.NewLine}"); }
        catch { }
    }
}
