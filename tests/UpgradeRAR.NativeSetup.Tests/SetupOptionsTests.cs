/*
 * Checks SetupOptions.Parse, which reads the installer's command-line switches, against expected
 * flag sets and install directories; each test string is split on '|' into separate arguments
 * before parsing.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UpgradeRAR.NativeSetup.Tests
{
    public class SetupOptionsTests
    {
        static SetupOptions Parse(string args)
        {
            // RemoveEmptyEntries turns the empty test string into an empty argument array, so the
            // first case shows the defaults: associations, shortcuts and launch on, the rest off.
            return SetupOptions.Parse(args.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Single-dash forms, names with extra letters and bare words change nothing, as the last
        /// case shows; "/NOLAUNCH" next to a silent switch makes no difference because silent
        /// already leaves launch off.
        /// </summary>
        [Theory]
        [InlineData("", "associations shortcuts launch")]
        [InlineData("/VERYSILENT", "silent associations shortcuts")]
        [InlineData("--silent|/NOLAUNCH", "silent associations shortcuts")]
        [InlineData("/silent|/desktopicon|/NoAssociations|--no-shortcuts", "silent desktop")]
        [InlineData("/NOLAUNCH|--desktop-shortcut|--no-associations|/NOSHORTCUTS", "desktop")]
        [InlineData("/Uninstall|--UNINSTALL-CORE", "uninstall core associations shortcuts launch")]
        [InlineData("-verysilent|/DESKTOP|/VERYSILENTX|uninstall", "associations shortcuts launch")]
        public void SwitchesAreExactCaseInsensitiveAndSilentNeverLaunches(string args, string expected)
        {
            var o = Parse(args);
            // Flag names are collected in a fixed order, so expected strings list them as silent,
            // uninstall, core, desktop, associations, shortcuts, launch.
            var flags = new[] { o.Silent ? "silent" : null, o.Uninstall ? "uninstall" : null, o.UninstallCore ? "core" : null,
                o.CreateDesktopShortcut ? "desktop" : null, o.RegisterAssociations ? "associations" : null,
                o.CreateShortcuts ? "shortcuts" : null, o.LaunchAfterInstall ? "launch" : null };
            Assert.Equal(expected, string.Join(" ", flags.Where(f => f != null)));
        }

        /// <summary>
        /// Relative paths come back resolved by Path.GetFullPath; when no exact /DIR= or
        /// --install-dir= switch appears, SetupEdition.DefaultInstallDirectory is returned.
        /// </summary>
        [Theory]
        [InlineData("/DIR=\"/tmp/a b\"", "/tmp/a b")]
        [InlineData("/dir=relative/app", "relative/app")]
        [InlineData("--Install-Dir=/tmp/two|/DIR=/tmp/one", "/tmp/two")]
        [InlineData("/DIR=/tmp/one|--install-dir=/tmp/two|/DIR=/tmp/three", "/tmp/one")]
        [InlineData("-DIR=/tmp/x|/DIRECTORY|/VERYSILENT", null)]
        public void InstallDirectoryTakesTheFirstValueUnquotedAndAbsolute(string args, string expected)
        {
            Assert.Equal(expected == null ? SetupEdition.DefaultInstallDirectory : Path.GetFullPath(expected), Parse(args).InstallDirectory);
        }
    }
}
