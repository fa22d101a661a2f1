/*
 * Entry point that parses the command line and takes one of four paths: core uninstall, a
 * confirmed hand-off to a detached uninstaller, a silent install with no progress reporting, or
 * the interactive InstallerForm. Each path reports its outcome through Environment.ExitCode.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace UpgradeRAR.NativeSetup
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SetupOptions options = null;
            try
            {
                // Skip(1) drops the executable path that GetCommandLineArgs puts first.
                options = SetupOptions.Parse(Environment.GetCommandLineArgs().Skip(1).ToList());
                // This is checked before Uninstall, so a command line with both switches runs the
                // core removal directly, without asking.
                if (options.UninstallCore)
                {
                    Environment.ExitCode = InstallerEngine.UninstallCore(options);
                    if (!options.Silent) MessageBox.Show("Upgrade RAR Pro was removed. Personal settings and licenses were preserved.", "Uninstall Upgrade RAR Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (options.Uninstall)
                {
                    if (!options.Silent && MessageBox.Show("Remove Upgrade RAR Pro?\r\n\r\nPersonal settings, licenses and approved archive grants will be preserved.", "Uninstall Upgrade RAR Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        // Exit code 2 means the user declined, the same value the form's Cancel
                        // button sets.
                        Environment.ExitCode = 2;
                        return;
                    }
                    InstallerEngine.LaunchDetachedUninstaller(options);
                    return;
                }
                if (options.Silent)
                {
                    // Passes a null progress sink; Parse has already forced LaunchAfterInstall off
                    // for silent runs.
                    InstallerEngine.Install(options, null);
                    return;
                }
                Application.Run(new InstallerForm(options));
            }
            catch (Exception ex)
            {
                // Any failure yields exit code 1; silent runs, and a command line that could not be
                // parsed, report nothing else.
                Environment.ExitCode = 1;
                if (options != null && !options.Silent) MessageBox.Show(ex.Message, "Upgrade RAR Pro Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
