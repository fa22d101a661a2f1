/*
 * Runs the built setup end to end: a silent install then uninstall, a failed reinstall that must
 * roll back, and a window close during an install. Each test instance gets its own GUID-named
 * folder, which Dispose deletes, so no state passes between tests. Results are read from disk,
 * checking installed files against payload.zip, decoded Mono registry files, and .lnk files. The
 * third test instead drives InstallerForm inside this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UpgradeRAR.NativeSetup.Tests
{
    // Runs the built setup as a user would, in a child process whose home, registry (Mono keeps
    // it under ~/.mono/registry), data and temporary folders are a throwaway folder. Under Mono
    // the setup needs an X display (xvfb-run).
    public class InstallerEngineTests : IDisposable
    {
        /// <summary>
        /// The setup under test is the assembly that defines SetupOptions; PayloadFiles reads
        /// payload.zip from that same assembly.
        /// </summary>
        static readonly string Setup = typeof(SetupOptions).Assembly.Location;
        readonly string home = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        string Dir { get { return Path.Combine(home, "Upgrade RAR Pro"); } }

        public void Dispose() { Directory.Delete(home, true); }

        static string[] PayloadFiles()
        {
            using (var zip = new ZipArchive(typeof(SetupOptions).Assembly.GetManifestResourceStream("payload.zip")))
                return zip.Entries.Where(e => e.Name.Length > 0).Select(e => e.FullName).ToArray();
        }

        int Run(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes so that a path with spaces, as Dir has,
            // arrives as a single argument.
            var start = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            // HOME, TMPDIR and both XDG folders point into the test folder, so whatever the child
            // writes lands where Dispose deletes it.
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["TMPDIR"] = home;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        string RegistryText()
        {
            var store = Path.Combine(home, ".mono", "registry");
            var files = Directory.Exists(store) ? Directory.GetFiles(store, "values.xml", SearchOption.AllDirectories) : new string[0];
            // Each key has its own values.xml; XML entities are decoded so that the quoted command
            // lines can be matched as plain text.
            return WebUtility.HtmlDecode(string.Concat(files.Select(File.ReadAllText)));
        }

        bool Uninstalled()
        {
            // The uninstaller may delete a key while it is read.
            try { return !RegistryText().Contains("Upgrade"); }
            catch (IOException) { return false; }
        }

        string[] Shortcuts() { return Directory.GetFiles(home, "*.lnk", SearchOption.AllDirectories); }

        [Fact]
        public void SilentInstallThenUninstallLeavesOnlyTheSettings()
        {
            // A settings file made before the install, under XDG_DATA_HOME, must come through the
            // uninstall unchanged.
            var settings = Path.Combine(home, "data", "Upgrade RAR", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, "{}");

            Assert.Equal(0, Run(Setup, "/VERYSILENT", "/DIR=" + Dir, "/DESKTOPICON"));

            Assert.All(PayloadFiles(), name => Assert.True(File.Exists(Path.Combine(Dir, name)), name));
            var uninstaller = Path.Combine(Dir, "UpgradeRAR-Uninstall.exe");
            var app = "\"" + Path.Combine(Dir, "UpgradeRAR.exe") + "\"";
            var registry = RegistryText();
            Assert.Contains("\"" + uninstaller + "\" /UNINSTALL /VERYSILENT", registry);
            Assert.Contains("UpgradeRAR.Pro.ProtectedArchive", registry);
            // The app's command line must appear bare and with each of four switches, every one
            // followed by the quoted "%1" file argument.
            foreach (var command in new[] { "", " --extract", " --compress", " --protect", " --send" })
                Assert.Contains(app + command + " \"%1\"", registry);
            var shortcuts = Shortcuts();
            // Exactly two shortcuts are expected, one in a folder named Desktop and one in a
            // folder named Upgrade RAR Pro.
            Assert.Equal(new[] { "Desktop", "Upgrade RAR Pro" }, shortcuts.Select(s => Path.GetFileName(Path.GetDirectoryName(s))).OrderBy(s => s));
            // A .lnk file stores its target path as UTF-16, so the hex of that path must appear
            // within each shortcut's hex.
            var target = BitConverter.ToString(Encoding.Unicode.GetBytes(Path.Combine(Dir, "UpgradeRAR.exe")));
            Assert.All(shortcuts, s => Assert.Contains(target, BitConverter.ToString(File.ReadAllBytes(s))));

            // The uninstaller hands the removal to a detached copy and returns at once.
            Assert.Equal(0, Run(uninstaller, "/UNINSTALL", "/VERYSILENT"));
            // Waits at most 600 rounds of 100 ms, about 60 seconds, because removal goes on after
            // the uninstaller exits.
            for (int i = 0; i < 600 && !Uninstalled(); i++) Thread.Sleep(100);

            Assert.DoesNotContain("Upgrade", RegistryText());
            Assert.False(Directory.Exists(Dir));
            Assert.Empty(Shortcuts());
            Assert.Equal("{}", File.ReadAllText(settings));
        }

        [Fact]
        public void FailedInstallPutsThePreviousFilesBack()
        {
            Assert.Equal(0, Run(Setup, "/VERYSILENT", "/DIR=" + Dir));
            // The first entry with no '/' is a file at the top of the install folder.
            var app = Path.Combine(Dir, PayloadFiles().First(name => name.IndexOf('/') < 0));
            File.WriteAllText(app, "previous");
            // The snapshot is taken after the overwrite, so the rollback must restore the
            // "previous" content rather than a fresh payload copy.
            var before = Directory.GetFiles(Dir, "*", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
            // A file where the desktop folder should be makes the last step fail.
            File.WriteAllText(Path.Combine(home, "Desktop"), "");

            Assert.Equal(1, Run(Setup, "/VERYSILENT", "/DIR=" + Dir, "/DESKTOPICON"));

            Assert.Equal(before, Directory.GetFiles(Dir, "*", SearchOption.AllDirectories).OrderBy(f => f));
            Assert.Equal("previous", File.ReadAllText(app));
        }

        [Fact]
        public void ClosingTheWindowDuringTheInstallWaitsForIt()
        {
            // In this process, so the uninstall entry goes to this user's registry until removed below.
            var options = SetupOptions.Parse(new[] { "/DIR=" + Dir, "/NOASSOCIATIONS", "/NOSHORTCUTS", "/NOLAUNCH" });
            // Set in the Shown handler just after Close; true means the window stayed open and
            // visible while the install ran.
            bool openAfterClose = false;
            var ui = new Thread(() =>
            {
                var form = new InstallerForm(options);
                var install = form.Controls.OfType<Button>().Single(b => b.Text.StartsWith("Install"));
                form.Shown += delegate
                {
                    install.PerformClick();
                    form.Close();
                    openAfterClose = !form.IsDisposed && form.Visible;
                    // Finish closes the window once the install is done.
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    // Nothing is clicked until the button is enabled again; that click must close
                    // the form and end Application.Run.
                    timer.Tick += delegate { if (install.Enabled) install.PerformClick(); };
                    timer.Start();
                };
                Application.Run(form);
            }) { IsBackground = true };
            // WinForms needs a single-threaded apartment on its UI thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(60000));
            // Passing false means no exception is thrown if the uninstall key is already gone.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(SetupEdition.UninstallRegistryPath, false);

            Assert.True(openAfterClose);
            Assert.True(File.Exists(Path.Combine(Dir, "UpgradeRAR-Uninstall.exe")));
        }
    }
}
