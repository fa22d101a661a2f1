/*
 * Turns the setup's command-line switches into a SetupOptions object. SetupEdition holds the fixed
 * product identity that names the folders, registry paths and files. Switches must match a whole
 * argument, ignoring case, and most have both a slash spelling and a dash spelling. Only the
 * install folder takes a value. SetupProgress is the immutable message the install reports to the
 * form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UpgradeRAR.NativeSetup
{
    internal static class SetupEdition
    {
        public const string Version = "1.1.10";
        public const string Publisher = "Sample Vendor Inc.";
        public const string Website = "https://vendor.example/";
        public const bool IsStandard = false;
        public const string ProductName = "Upgrade RAR Pro";
        public const string AppExecutable = "UpgradeRAR.exe";
        public const string InstallFolderName = "Upgrade RAR Pro";
        public const string RegistryPrefix = "UpgradeRAR.Pro";
        public const string AppId = "{7C7A8EF1-37B1-49D1-A7C0-C19EE48E1D7A}";
        public const string StartMenuFolder = "Upgrade RAR Pro";
        public const string DesktopShortcutName = "Upgrade RAR Pro.lnk";
        public const string ArchiveClass = "UpgradeRAR.Pro.Archive";
        public const string ProtectedArchiveClass = "UpgradeRAR.Pro.ProtectedArchive";
        public const string UninstallerExecutable = "UpgradeRAR-Uninstall.exe";
        /// <summary>
        /// A per-user location under LocalApplicationData\Programs, matching the no-administrator
        /// install described by the form.
        /// </summary>
        public static string DefaultInstallDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", InstallFolderName); } }
        public static string UninstallRegistryPath { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId + "_is1"; } }
    }

    sealed class SetupOptions
    {
        public bool Silent { get; private set; }
        public bool Uninstall { get; private set; }
        public bool UninstallCore { get; private set; }
        public bool QaMode { get; private set; }
        public string InstallDirectory { get; private set; }
        /// <summary>
        /// These three have public setters because InstallerForm overwrites them from its check
        /// boxes; the other properties are fixed once Parse returns.
        /// </summary>
        public bool RegisterAssociations { get; set; }
        public bool CreateDesktopShortcut { get; set; }
        public bool CreateShortcuts { get; private set; }
        public bool LaunchAfterInstall { get; set; }

        private SetupOptions() { }

        public static SetupOptions Parse(IList<string> args)
        {
            var options = new SetupOptions();
            options.Silent = Has(args, "/VERYSILENT", "/SILENT", "--silent");
            options.Uninstall = Has(args, "/UNINSTALL", "--uninstall");
            options.UninstallCore = Has(args, "--uninstall-core");
            options.QaMode = Has(args, "--qa");
            // Associations and shortcuts are on unless a switch turns them off, while the desktop
            // shortcut is off unless a switch asks for it.
            options.RegisterAssociations = !Has(args, "/NOASSOCIATIONS", "--no-associations");
            options.CreateDesktopShortcut = Has(args, "/DESKTOPICON", "--desktop-shortcut");
            options.CreateShortcuts = !Has(args, "/NOSHORTCUTS", "--no-shortcuts");
            // Silent runs never launch the app, whatever other switches are passed.
            options.LaunchAfterInstall = !options.Silent && !Has(args, "/NOLAUNCH", "--no-launch");
            var target = Value(args, "/DIR=", "--install-dir=") ?? SetupEdition.DefaultInstallDirectory;
            // Trim strips quotes left around the value, and GetFullPath resolves a relative folder
            // against the current directory, so /DIR="D:\Tools" becomes D:\Tools.
            options.InstallDirectory = Path.GetFullPath(target.Trim('"'));
            return options;
        }

        private static bool Has(IEnumerable<string> args, params string[] names)
        {
            return args.Any(argument => names.Any(name => string.Equals(argument, name, StringComparison.OrdinalIgnoreCase)));
        }
        /// <summary>
        /// Returns the text after the prefix from the first argument, in command-line order, that
        /// starts with either prefix, so later duplicates are ignored; it returns null when nothing
        /// matches.
        /// </summary>
        private static string Value(IEnumerable<string> args, params string[] prefixes)
        {
            foreach (var argument in args)
            {
                foreach (var prefix in prefixes)
                    if (argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return argument.Substring(prefix.Length);
            }
            return null;
        }
    }

    sealed class SetupProgress
    {
        /// <summary>
        /// Percent is not bounded here; InstallerForm clamps it when it is displayed.
        /// </summary>
        public int Percent { get; private set; }
        public string Message { get; private set; }
        public SetupProgress(int percent, string message) { Percent = percent; Message = message; }
    }
}
