/*
 * Checks the Windows parts against the current user's real desktop, Start Menu, uninstall entry
 * and Run key. installDir is never created on disk, since only its path is used. Each test removes
 * what it adds, and Dispose deletes any uninstall entry written for the folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace EvtaLix.Setup.Tests
{
    /// <summary>The Apps &amp; features entry, startup entries and shortcuts.</summary>
    public sealed class WindowsPartsTests : IDisposable
    {
        private readonly string installDir = Path.Combine(Path.GetTempPath(), "evtalix-tests-" + Guid.NewGuid().ToString("N"), "EvtaLix Launcher");

        public void Dispose() => Registration.RemoveUninstallKeyFor(installDir);

        [Fact]
        public void RemoveTargetingDeletesOnlyShortcutsIntoTheFolder()
        {
            // The second shortcut sits in the same folder as DesktopLink under a unique name. It
            // points outside installDir, so it has to survive RemoveTargeting.
            var other = Path.Combine(Path.GetDirectoryName(Shortcuts.DesktopLink)!, "Other " + Guid.NewGuid().ToString("N") + ".lnk");
            Shortcuts.Create(Shortcuts.DesktopLink, Path.Combine(installDir, "evtalix-launcher.exe"), installDir);
            Shortcuts.Create(other, Path.Combine(Path.GetTempPath(), "elsewhere", "evtalix-launcher.exe"), Path.GetTempPath());
            try
            {
                Shortcuts.RemoveTargeting(installDir);

                Assert.False(File.Exists(Shortcuts.DesktopLink));
                Assert.True(File.Exists(other));
            }
            finally { File.Delete(other); }
        }

        [Fact]
        public void UninstallEntryIsReadBackAndRemovedOnlyForItsFolder()
        {
            // InstalledExecutable takes the executable recorded for the folder. For a folder with
            // no entry it falls back to evtalix-launcher.exe. installDir + " 2" shares
            // installDir's text as a prefix, so a match on the prefix alone would wrongly find
            // this entry.
            Registration.Write(installDir, "1.2.3", "custom.exe", new Uri("https://backend.example/"));

            Assert.Equal(installDir, Registration.ReadInstallLocation());
            Assert.Equal("custom.exe", BuildLayout.InstalledExecutable(installDir, null));
            Assert.Equal("evtalix-launcher.exe", BuildLayout.InstalledExecutable(installDir + " 2", null));

            // Removing the entry for the " 2" folder must leave the entry for installDir in place.
            Registration.RemoveUninstallKeyFor(installDir + " 2");
            Assert.Equal(installDir, Registration.ReadInstallLocation());
            Registration.RemoveUninstallKeyFor(installDir);
            Assert.Null(Registration.ReadInstallLocation());
        }

        [Fact]
        public void RemoveRunEntriesKeepsOtherPrograms()
        {
            // GUID suffixes keep these value names clear of real Run entries.
            var ours = "EvtaLix " + Guid.NewGuid().ToString("N");
            var other = "Other " + Guid.NewGuid().ToString("N");
            const string runKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
            // A key is opened for each step: under Mono, closing one handle to a key ends the others.
            using (var run = Registry.CurrentUser.CreateSubKey(runKey))
            {
                run.SetValue(ours, "\"" + Path.Combine(installDir, "evtalix-launcher.exe") + "\" --hidden");
                // Unlike ours, this entry is not quoted, and it points into the " 2" sibling whose
                // path starts with installDir. It must be kept.
                run.SetValue(other, Path.Combine(installDir + " 2", "evtalix-launcher.exe") + " --hidden");
            }

            Registration.RemoveRunEntries(installDir, "evtalix-launcher.exe");

            using (var run = Registry.CurrentUser.OpenSubKey(runKey, true))
            {
                Assert.Null(run.GetValue(ours));
                Assert.NotNull(run.GetValue(other));
                // Passing false means no exception is thrown if the value is already gone. This
                // removes the test's leftover entry.
                run.DeleteValue(other, false);
            }
        }
    }
}
