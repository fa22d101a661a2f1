/*
 * Installs and removes the application for the current user, writing only under HKEY_CURRENT_USER
 * and the user's own folders. Install unpacks the embedded payload.zip into the install directory
 * and copies this setup beside it as the uninstaller. It then writes the uninstall entry, the
 * optional associations and Explorer verbs, and the optional shortcuts, reporting progress as it
 * goes. Files that would be overwritten are first moved to a temporary backup; if anything in the
 * try block throws, Install deletes what it wrote, moves the backup back and rethrows. Removal
 * reads the same payload to learn which files to delete, and the Menus table drives both
 * registration and removal of the verbs, so the two stay in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace UpgradeRAR.NativeSetup
{
    /// <summary>
    /// Per-user install and removal: the application files from the embedded payload, the
    /// uninstall entry, file associations with Explorer menus, and shortcuts.
    /// </summary>
    static class InstallerEngine
    {
        /// <summary>
        /// Prefix under HKEY_CURRENT_USER for per-user classes, extensions and verbs, which Windows
        /// merges into HKEY_CLASSES_ROOT for this user.
        /// </summary>
        const string Classes = @"Software\Classes\";
        static readonly string[] ArchiveExtensions = { ".upg" };
        /// <summary>
        /// Each extension in these two lists is pointed at ArchiveClass or ProtectedArchiveClass
        /// respectively; removal deletes an extension only while it still points at one of them.
        /// </summary>
        static readonly string[] ProtectedExtensions = { ".u-upg", ".urar" };
        // Explorer menus: class, verb, menu text, the application's shell command.
        static readonly string[][] Menus =
        {
            new[] { SetupEdition.ArchiveClass, "Extract", "Extract with Upgrade RAR", "--extract" },
            new[] { SetupEdition.ProtectedArchiveClass, "Extract", "Extract with Upgrade RAR", "--extract" },
            new[] { SetupEdition.ProtectedArchiveClass, "Send", "Send encrypted archive with Upgrade RAR", "--send" },
            new[] { "*", "Compress", "Compress with Upgrade RAR", "--compress" },
            new[] { "Directory", "Compress", "Compress with Upgrade RAR", "--compress" },
            new[] { "*", "Protect", "Create email-protected ZIP with Upgrade RAR", "--protect" },
            new[] { "Directory", "Protect", "Create email-protected ZIP with Upgrade RAR", "--protect" },
        };

        /// <summary>
        /// Path of the running setup, which becomes both the installed uninstaller and the
        /// temporary copy used for detached removal.
        /// </summary>
        static string SetupPath { get { return typeof(InstallerEngine).Assembly.Location; } }

        public static void Install(SetupOptions options, IProgress<SetupProgress> progress)
        {
            var dir = options.InstallDirectory;
            // A fresh GUID per run gives every backup its own folder, so leftovers from earlier
            // runs never collide with it.
            var backup = Path.Combine(Path.GetTempPath(), "UpgradeRAR-Setup-" + Guid.NewGuid().ToString("N"));
            // moved holds entry names relative to both dir and backup, so the catch block can
            // rebuild both paths; written holds full paths.
            var moved = new List<string>();
            var written = new List<string>();
            try
            {
                using (var zip = OpenPayload())
                {
                    // Entries with an empty Name are folder entries; folders are instead created
                    // from the file paths below.
                    var files = zip.Entries.Where(e => e.Name.Length > 0).ToList();
                    // Files that this install replaces are moved aside first, so that a failure can
                    // put them back.
                    Report(progress, 2, "Backing up existing application files");
                    // The uninstaller name is added because it is not in the payload but is
                    // overwritten further down, so it must be backed up as well.
                    foreach (var name in files.Select(e => e.FullName).Concat(new[] { SetupEdition.UninstallerExecutable }))
                    {
                        var target = Target(dir, name);
                        if (!File.Exists(target)) continue;
                        var saved = Target(backup, name);
                        Directory.CreateDirectory(Path.GetDirectoryName(saved));
                        File.Move(target, saved);
                        moved.Add(name);
                    }
                    for (int i = 0; i < files.Count; i++)
                    {
                        // Multiplying before dividing keeps integer precision. With 4 files the
                        // steps are 5, 23, 42 and 61, and the later stages take 85 to 100. With an
                        // empty payload the loop never runs, so no division by zero occurs.
                        Report(progress, 5 + 75 * i / files.Count, "Installing " + files[i].FullName);
                        var target = Target(dir, files[i].FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // The path is recorded before File.Create, so a file left half-written by
                        // a failing copy is still deleted during rollback.
                        written.Add(target);
                        using (var source = files[i].Open())
                        using (var file = File.Create(target))
                            source.CopyTo(file);
                    }
                }
                // The uninstaller is this setup itself, run with /UNINSTALL.
                var uninstaller = Path.Combine(dir, SetupEdition.UninstallerExecutable);
                written.Add(uninstaller);
                File.Copy(SetupPath, uninstaller, true);
                var app = Path.Combine(dir, SetupEdition.AppExecutable);

                Report(progress, 85, "Registering the uninstall entry");
                // CreateSubKey opens an existing key, so a reinstall overwrites these values in
                // place.
                using (var key = Registry.CurrentUser.CreateSubKey(SetupEdition.UninstallRegistryPath))
                {
                    key.SetValue("DisplayName", SetupEdition.ProductName);
                    key.SetValue("DisplayVersion", SetupEdition.Version);
                    key.SetValue("Publisher", SetupEdition.Publisher);
                    key.SetValue("URLInfoAbout", SetupEdition.Website);
                    key.SetValue("InstallLocation", dir);
                    key.SetValue("DisplayIcon", app);
                    // Quoting keeps an install path that contains spaces as a single program path
                    // in the command line.
                    key.SetValue("UninstallString", Quote(uninstaller) + " /UNINSTALL");
                    key.SetValue("QuietUninstallString", Quote(uninstaller) + " /UNINSTALL /VERYSILENT");
                }
                if (options.RegisterAssociations)
                {
                    Report(progress, 90, "Registering file associations and Explorer menus");
                    RegisterAssociations(app);
                }
                Report(progress, 95, "Creating shortcuts");
                if (options.CreateShortcuts) WriteShortcut(StartMenuShortcut(), app, dir);
                if (options.CreateDesktopShortcut) WriteShortcut(DesktopShortcut(), app, dir);
            }
            catch
            {
                // Written files are deleted before the backups are moved back, because File.Move
                // throws when the destination already exists.
                foreach (var path in written)
                    if (File.Exists(path)) File.Delete(path);
                foreach (var name in moved)
                    File.Move(Target(backup, name), Target(dir, name));
                // Drops folders left empty by the rollback, including the install directory itself
                // when nothing else remains in it.
                RemoveEmptyFolders(dir);
                if (Directory.Exists(backup)) Directory.Delete(backup, true);
                throw;
            }
            // On success the backup is discarded, because the replaced files are no longer needed.
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            Report(progress, 100, "Installation completed");
        }

        /// <summary>
        /// Removes the installed files, shortcuts and registry entries. Settings and licenses in
        /// the user's local application data are not touched.
        /// </summary>
        public static int UninstallCore(SetupOptions options)
        {
            var dir = options.InstallDirectory;
            // This setup carries the same payload that it installed, so it knows the file names.
            List<string> names;
            using (var zip = OpenPayload())
                names = zip.Entries.Where(e => e.Name.Length > 0).Select(e => e.FullName).ToList();
            // The uninstaller is not a payload entry, so it is added by hand to be deleted along
            // with the rest.
            names.Add(SetupEdition.UninstallerExecutable);
            foreach (var name in names)
            {
                var path = Target(dir, name);
                if (File.Exists(path)) File.Delete(path);
            }
            // Removes every folder left empty under the install directory, and then the install
            // directory itself if it is empty.
            RemoveEmptyFolders(dir);

            var startMenu = StartMenuShortcut();
            if (File.Exists(startMenu)) File.Delete(startMenu);
            // Removes the Start menu folder only when the shortcut was the only thing in it.
            RemoveEmptyFolders(Path.GetDirectoryName(startMenu));
            var desktop = DesktopShortcut();
            if (File.Exists(desktop)) File.Delete(desktop);

            var user = Registry.CurrentUser;
            foreach (var menu in Menus)
                user.DeleteSubKeyTree(Classes + menu[0] + @"\shell\" + SetupEdition.RegistryPrefix + "." + menu[1], false);
            // An extension is removed only while it still points at this product's class.
            foreach (var ext in ArchiveExtensions.Concat(ProtectedExtensions))
            {
                string current;
                using (var key = user.OpenSubKey(Classes + ext))
                    current = key == null ? null : key.GetValue("") as string;
                // A default value that now names another program's class leaves the extension
                // alone, so an association taken over since install survives.
                if (current == SetupEdition.ArchiveClass || current == SetupEdition.ProtectedArchiveClass)
                    user.DeleteSubKeyTree(Classes + ext, false);
            }
            user.DeleteSubKeyTree(Classes + SetupEdition.ArchiveClass, false);
            user.DeleteSubKeyTree(Classes + SetupEdition.ProtectedArchiveClass, false);
            user.DeleteSubKeyTree(SetupEdition.UninstallRegistryPath, false);
            // Always returns 0; failures surface as exceptions instead.
            return 0;
        }

        /// <summary>
        /// Starts the removal from a temporary copy of this setup, which can delete the installed
        /// uninstaller, and returns at once.
        /// </summary>
        public static void LaunchDetachedUninstaller(SetupOptions options)
        {
            var temp = Path.GetTempPath();
            // A unique name lets several removals coexist in the temp folder without overwriting a
            // copy that is still running.
            var copy = Path.Combine(temp, "UpgradeRAR-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(SetupPath, copy);
            // The installed uninstaller removes the folder that it sits in.
            var dir = string.Equals(Path.GetFileName(SetupPath), SetupEdition.UninstallerExecutable, StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(SetupPath) : options.InstallDirectory;
            // The whole /DIR= argument is quoted, so an install path with spaces stays one
            // argument.
            var arguments = "--uninstall-core \"/DIR=" + dir + "\"" + (options.Silent ? " /VERYSILENT" : "");
            // The temp folder as working directory keeps the new process from holding the install
            // folder as its current directory, which would stop that folder from being deleted.
            Process.Start(new ProcessStartInfo(copy, arguments) { UseShellExecute = false, WorkingDirectory = temp });
        }

        static void RegisterAssociations(string app)
        {
            // Registering the two classes first gives the extension defaults below something to
            // point at.
            RegisterClass(SetupEdition.ArchiveClass, SetupEdition.ProductName + " archive", app);
            RegisterClass(SetupEdition.ProtectedArchiveClass, SetupEdition.ProductName + " protected archive", app);
            foreach (var ext in ArchiveExtensions) SetDefault(Classes + ext, SetupEdition.ArchiveClass);
            foreach (var ext in ProtectedExtensions) SetDefault(Classes + ext, SetupEdition.ProtectedArchiveClass);
            foreach (var menu in Menus)
            {
                // The verb key under class "*" applies to every file and the one under "Directory"
                // to folders. The prefixed verb name keeps these keys apart from other programs'
                // verbs.
                var verb = Classes + menu[0] + @"\shell\" + SetupEdition.RegistryPrefix + "." + menu[1];
                SetDefault(verb, menu[2]);
                // Explorer substitutes the selected path for %1, so the application receives its
                // switch followed by the quoted path.
                SetDefault(verb + @"\command", Quote(app) + " " + menu[3] + " \"%1\"");
            }
        }

        static void RegisterClass(string name, string description, string app)
        {
            SetDefault(Classes + name, description);
            // ",0" selects the first icon resource in the executable.
            SetDefault(Classes + name + @"\DefaultIcon", Quote(app) + ",0");
            SetDefault(Classes + name + @"\shell\open\command", Quote(app) + " \"%1\"");
        }

        static void SetDefault(string path, string value)
        {
            // CreateSubKey creates any missing intermediate keys; the empty value name sets the
            // key's default value.
            using (var key = Registry.CurrentUser.CreateSubKey(path))
                key.SetValue("", value);
        }

        static string StartMenuShortcut()
        {
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // Mono has no Start menu; the Windows layout under the roaming profile stands in.
            if (programs.Length == 0)
                programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
            return Path.Combine(programs, SetupEdition.StartMenuFolder, SetupEdition.ProductName + ".lnk");
        }

        static string DesktopShortcut()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Falls back to the Desktop folder under the user profile when the platform reports no
            // desktop directory.
            if (desktop.Length == 0)
                desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
            return Path.Combine(desktop, SetupEdition.DesktopShortcutName);
        }

        /// <summary>
        /// Writes a shell link (MS-SHLLINK): the header, a LinkInfo with the target as local base
        /// path (ANSI and Unicode), the working directory, and the terminal block.
        /// </summary>
        static void WriteShortcut(string linkPath, string target, string workingDirectory)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath));
            var ansi = Encoding.Default.GetBytes(target + "\0");
            var wide = Encoding.Unicode.GetBytes(target + "\0");
            const int infoHeader = 0x24, volumeId = 17;
            // Offsets inside LinkInfo. The 0x24-byte header is followed by the 17-byte VolumeID,
            // so the ANSI path starts at 53, with a one-byte empty suffix after it and then the
            // UTF-16 path and its suffix. For a 10-character ASCII target, ansi is 11 bytes and
            // wide is 22 bytes, giving 53, 64, 65 and 87.
            int basePath = infoHeader + volumeId, suffix = basePath + ansi.Length, basePathW = suffix + 1, suffixW = basePathW + wide.Length;
            using (var w = new BinaryWriter(File.Create(linkPath)))
            {
                // BinaryWriter writes each int as 4 little-endian bytes. 0x4C is the header size,
                // followed by the shell link CLSID.
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x10 | 0x80); // HasLinkInfo, HasWorkingDir, IsUnicode
                w.Write(new byte[36]); // attributes, three file times, size, icon index
                w.Write(1); // SW_SHOWNORMAL
                w.Write(new byte[12]); // hot key, reserved
                // LinkInfoSize covers everything up to and including the 2-byte empty Unicode
                // suffix, which is 89 in the 10-character example.
                w.Write(suffixW + 2);
                w.Write(infoHeader);
                w.Write(1); // VolumeIDAndLocalBasePath
                w.Write(infoHeader);
                w.Write(basePath);
                // No network location is recorded, so that offset is zero.
                w.Write(0);
                w.Write(suffix);
                w.Write(basePathW);
                w.Write(suffixW);
                w.Write(volumeId);
                w.Write(3); // DRIVE_FIXED
                w.Write(0); // serial number
                w.Write(0x10); // empty label right after
                w.Write((byte)0);
                w.Write(ansi);
                // Empty ANSI common path suffix, at offset suffix.
                w.Write((byte)0);
                w.Write(wide);
                // Empty Unicode suffix, followed by the working directory as StringData: a
                // character count and then UTF-16 text without a terminator.
                w.Write((short)0);
                w.Write((short)workingDirectory.Length);
                w.Write(Encoding.Unicode.GetBytes(workingDirectory));
                // The terminal block of four zero bytes ends the file, since no extra data blocks
                // are written.
                w.Write(0);
            }
        }

        static ZipArchive OpenPayload()
        {
            // The payload is an embedded resource; disposing the returned ZipArchive also closes
            // this stream.
            var stream = typeof(InstallerEngine).Assembly.GetManifestResourceStream("payload.zip");
            if (stream == null) throw new InvalidOperationException("The setup carries no application files.");
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }

        static string Target(string root, string entryName)
        {
            // ZIP entry names always use '/', so it is swapped for the platform separator before
            // being joined with root.
            return Path.Combine(root, entryName.Replace('/', Path.DirectorySeparatorChar));
        }

        static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        static void RemoveEmptyFolders(string path)
        {
            if (!Directory.Exists(path)) return;
            foreach (var sub in Directory.GetDirectories(path)) RemoveEmptyFolders(sub);
            // Subfolders are handled first, so a parent that held only empty folders is empty by
            // the time it is checked.
            if (Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path);
        }

        static void Report(IProgress<SetupProgress> progress, int percent, string message)
        {
            // A null progress is allowed, as for an install that shows no UI.
            if (progress != null) progress.Report(new SetupProgress(percent, message));
        }
    }
}
