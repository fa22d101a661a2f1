/*
 * Shows a fixed-size setup window where the user can change three install choices, then runs the
 * install off the UI thread. The constructor builds the controls from SetupOptions. Install_Click
 * copies the check boxes back into that same shared options object and hands it to
 * InstallerEngine.Install on a worker task. Progress reports come back through UpdateProgress. On
 * success the Install button is rewired to Finish_Click, which may start the installed app before
 * closing. The Install button's Enabled state doubles as the busy flag that OnFormClosing checks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UpgradeRAR.NativeSetup
{
    sealed class InstallerForm : Form
    {
        /// <summary>
        /// Shared with Program; Install_Click writes the user's choices into it, so this one object
        /// carries them to the install and later to Finish_Click.
        /// </summary>
        readonly SetupOptions _options;
        readonly CheckBox _associations;
        readonly CheckBox _desktopShortcut;
        readonly CheckBox _launch;
        readonly ProgressBar _progress;
        readonly Label _status;
        readonly Button _install;
        readonly Button _cancel;

        public InstallerForm(SetupOptions options)
        {
            _options = options;
            Text = "Upgrade RAR Pro Setup";
            // Uses the icon embedded in the running setup executable as the window icon.
            Icon = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(680, 510);
            BackColor = ColorTranslator.FromHtml("#F7F3EE");
            Font = new Font("Segoe UI", 9F);

            var header = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = ColorTranslator.FromHtml("#241F1A") };
            header.Controls.Add(new Label { AutoSize = true, Text = "Upgrade RAR Pro", ForeColor = Color.White, Font = new Font("Segoe UI", 21F, FontStyle.Bold), Location = new Point(28, 20) });
            header.Controls.Add(new Label { AutoSize = true, Text = "Version " + SetupEdition.Version + " · Windows x64", ForeColor = ColorTranslator.FromHtml("#E7DAD0"), Location = new Point(31, 66) });
            Controls.Add(header);

            Controls.Add(new Label { AutoSize = false, Text = "Install for the current Windows user / Инсталиране за текущия Windows потребител", Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), Location = new Point(30, 124), Size = new Size(620, 28) });
            Controls.Add(new Label { AutoSize = false, Text = "No administrator rights are required. Existing settings, license, verified email and permanent archive grants are preserved.", ForeColor = ColorTranslator.FromHtml("#62584F"), Location = new Point(30, 156), Size = new Size(620, 42) });
            Controls.Add(new Label { Text = "Install location", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(30, 207) });
            // The folder is only displayed here; the command line parsed by SetupOptions is the
            // only way to change it.
            var folder = new TextBox { Text = options.InstallDirectory, ReadOnly = true, BackColor = ColorTranslator.FromHtml("#EEE8E1"), Location = new Point(30, 229), Size = new Size(620, 25) };
            Controls.Add(folder);
            _associations = new CheckBox { Text = "Add safe File Explorer menus and UpgradeRAR file associations", Checked = options.RegisterAssociations, AutoSize = true, Location = new Point(30, 272) };
            _desktopShortcut = new CheckBox { Text = "Create a desktop shortcut", Checked = options.CreateDesktopShortcut, AutoSize = true, Location = new Point(30, 301) };
            _launch = new CheckBox { Text = "Launch UpgradeRAR after installation", Checked = options.LaunchAfterInstall, AutoSize = true, Location = new Point(30, 330) };
            Controls.Add(_associations); Controls.Add(_desktopShortcut); Controls.Add(_launch);
            Controls.Add(new Label { AutoSize = false, Text = "The setup contains only UpgradeRAR, its bundled 7-Zip runtime and license notices. Archive payload files and private signing keys are never included.", BackColor = ColorTranslator.FromHtml("#FFF3CD"), ForeColor = ColorTranslator.FromHtml("#554410"), BorderStyle = BorderStyle.FixedSingle, Location = new Point(30, 365), Padding = new Padding(10, 7, 10, 7), Size = new Size(620, 52) });
            _progress = new ProgressBar { Location = new Point(30, 429), Size = new Size(620, 10), Minimum = 0, Maximum = 100, Visible = false };
            _status = new Label { AutoSize = false, Location = new Point(30, 444), Size = new Size(390, 42), ForeColor = ColorTranslator.FromHtml("#62584F") };
            Controls.Add(_progress); Controls.Add(_status);
            _cancel = new Button { Text = "Cancel", Location = new Point(430, 454), Size = new Size(100, 36) };
            _install = new Button { Text = "Install / Инсталирай", Location = new Point(540, 454), Size = new Size(110, 36), BackColor = ColorTranslator.FromHtml("#C8102E"), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _install.FlatAppearance.BorderSize = 0;
            _cancel.Click += Cancel_Click;
            _install.Click += Install_Click;
            Controls.Add(_cancel); Controls.Add(_install);
        }

        /// <summary>
        /// Declared async void because it is an event handler; the catch below keeps install
        /// exceptions from escaping into the UI message loop.
        /// </summary>
        async void Install_Click(object sender, EventArgs e)
        {
            // Disabling Install also makes OnFormClosing refuse to close the window until Install
            // is enabled again, on either success or failure.
            SetInputsEnabled(false);
            _progress.Visible = true;
            _options.RegisterAssociations = _associations.Checked;
            _options.CreateDesktopShortcut = _desktopShortcut.Checked;
            _options.LaunchAfterInstall = _launch.Checked;
            // Progress is created on the UI thread, so it captures the window's synchronization
            // context, and UpdateProgress runs on the UI thread even though the reports come from
            // the worker task.
            var progress = new Progress<SetupProgress>(UpdateProgress);
            try
            {
                // Task.Run keeps the message loop responsive, and the await resumes on the UI
                // thread, so the control updates after it run on the UI thread.
                await Task.Run(() => InstallerEngine.Install(_options, progress));
                _progress.Value = 100;
                _status.Text = "Installation completed successfully / Инсталацията завърши успешно.";
                _install.Text = "Finish / Готово";
                // Re-enabling Install lets the window close again, and the handler swap makes the
                // next click finish instead of starting a second install.
                _install.Enabled = true;
                _install.Click -= Install_Click;
                _install.Click += Finish_Click;
                _cancel.Visible = false;
            }
            catch (Exception ex)
            {
                // The progress bar stays visible at its last value; re-enabling the inputs lets
                // the user change the choices and retry, or cancel.
                _status.Text = "Installation failed. Existing application files were restored.";
                MessageBox.Show(this, ex.Message, "Upgrade RAR Pro Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetInputsEnabled(true);
            }
        }

        void SetInputsEnabled(bool enabled)
        {
            _install.Enabled = enabled;
            _cancel.Enabled = enabled;
            _associations.Enabled = enabled;
            _desktopShortcut.Enabled = enabled;
            _launch.Enabled = enabled;
        }

        /// <summary>
        /// Reached only after a successful install; with the default folder and the launch box left
        /// checked, it starts UpgradeRAR.exe from LocalApplicationData\Programs\Upgrade RAR Pro.
        /// </summary>
        void Finish_Click(object sender, EventArgs e)
        {
            if (_options.LaunchAfterInstall)
            {
                System.Diagnostics.Process.Start(Path.Combine(_options.InstallDirectory, SetupEdition.AppExecutable));
            }
            Close();
        }
        void Cancel_Click(object sender, EventArgs e)
        {
            // Exit code 2 marks a user cancel, the same value Program sets when an uninstall is
            // declined; OnFormClosing lets this close through because SetInputsEnabled always
            // enables Install together with Cancel.
            Environment.ExitCode = 2;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The Install button is disabled only while the install runs; closing then would end
            // the process midway, so the window stays open until the install is done.
            if (!_install.Enabled) e.Cancel = true;
            base.OnFormClosing(e);
        }

        void UpdateProgress(SetupProgress value)
        {
            // Clamps the engine's percent into the bar's 0–100 range, since ProgressBar.Value
            // throws outside Minimum and Maximum; 130 shows as 100 and -5 as 0.
            _progress.Value = Math.Max(0, Math.Min(100, value.Percent));
            _status.Text = value.Message;
        }
    }
}
