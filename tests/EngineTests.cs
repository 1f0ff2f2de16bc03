/*
 * Runs the install, update and uninstall engines end to end against a LoopbackBackend, with a
 * fresh temporary root for each test and the install folder beneath it, and checks the files, the
 * install marker, the Start Menu shortcut and the uninstall entry they leave. The constructor
 * offers build 1.0.0 before any test runs. Dispose undoes the machine-wide parts by install folder
 * and then deletes the root. Tests in the assembly run one at a time, since they share static
 * places such as Shortcuts.StartMenuLink and the one location Registration.ReadInstallLocation
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaLix.Setup.Tests
{
    /// <summary>Install, update and uninstall through the engines, as the setup window runs them.</summary>
    public sealed class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named root.
        /// Everything a test makes lies under it, so one recursive delete in Dispose clears it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "evtalix-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string installDir;
        private readonly LoopbackBackend backend = new LoopbackBackend();

        public EngineTests()
        {
            installDir = Path.Combine(root, "EvtaLix Launcher");
            Directory.CreateDirectory(root);
            // Arguments after the version are name and content pairs: the launcher with "v1",
            // old.dll with "1", and a nested locales/en-US.pak, so the update test can see a whole
            // subfolder dropped.
            backend.Offer("1.0.0", "evtalix-launcher.exe", "v1", "old.dll", "1", "locales/en-US.pak", "en");
        }

        public void Dispose()
        {
            backend.Dispose();
            // Shortcuts and the uninstall key are removed by install folder, so only entries
            // pointing into this test's folder go.
            Shortcuts.RemoveTargeting(installDir);
            Registration.RemoveUninstallKeyFor(installDir);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The Progress has no handler, so reports are dropped, and the token never cancels.
        /// </summary>
        private Task<InstallResult> Install(InstallEngine? engine = null)
            => (engine ?? new InstallEngine()).RunAsync(new InstallRequest(installDir, backend.Address), new Progress<InstallProgress>(), CancellationToken.None);

        private Task<UninstallResult> Uninstall(UninstallRequest request)
            => new UninstallEngine().RunAsync(request, new Progress<InstallProgress>(), CancellationToken.None);

        private string In(string name) => Path.Combine(installDir, name);

        [Fact]
        public async Task FreshInstallPutsTheBuildTheMarkerAndTheUninstallerInPlace()
        {
            var result = await Install();

            // A fresh install is expected to report the launcher's path as its executable, write
            // the build's files, add its own Uninstall.exe, and record version 1.0.0 and the
            // build's entries in the marker.
            Assert.Equal(In("evtalix-launcher.exe"), result.ExePath);
            Assert.Equal("v1", File.ReadAllText(In("evtalix-launcher.exe")));
            Assert.True(File.Exists(In("locales/en-US.pak")));
            Assert.True(BuildLayout.IsOurUninstaller(In("Uninstall.exe")));
            var marker = InstallMarker.Read(installDir);
            Assert.Equal("1.0.0", marker.Version);
            Assert.Contains("old.dll", marker.Entries);
            Assert.True(File.Exists(Shortcuts.StartMenuLink));
            Assert.Equal(installDir, Registration.ReadInstallLocation());
            Assert.Empty(result.Warnings);
        }

        [Fact]
        public async Task UpdateCarriesOverForeignFilesAndDropsTheOldBuild()
        {
            await Install();
            // notes.txt is not part of any build, so the update has to treat it as the user's file
            // and keep it.
            File.WriteAllText(In("notes.txt"), "mine");
            backend.Offer("2.0.0", "evtalix-launcher.exe", "v2", "new.dll", "2");

            await Install();

            Assert.Equal("v2", File.ReadAllText(In("evtalix-launcher.exe")));
            Assert.Equal("mine", File.ReadAllText(In("notes.txt")));
            Assert.True(File.Exists(In("new.dll")));
            // old.dll and locales/ came only with 1.0.0, and the 2.0.0 build lacks them, so they
            // must be gone after the update.
            Assert.False(File.Exists(In("old.dll")));
            Assert.False(Directory.Exists(In("locales")));
            Assert.Equal("2.0.0", InstallMarker.Read(installDir).Version);
            // A root that holds nothing but the install folder shows that no staging or rollback
            // folder was left next to it.
            Assert.Equal(new[] { "EvtaLix Launcher" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
        }

        [Fact]
        public async Task UninstallRemovesTheLauncherAndReportsWhatItKept()
        {
            await Install();
            File.WriteAllText(In("notes.txt"), "mine");

            var result = await Uninstall(new UninstallRequest(installDir));

            // Only the marker and the user's notes.txt may stay, and the marker must now claim
            // nothing but itself.
            Assert.Equal(new[] { ".bubbly-setup.json", "notes.txt" }, Directory.GetFileSystemEntries(installDir).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { InstallMarker.FileName }, InstallMarker.Read(installDir).Entries);
            Assert.Contains(result.Problems, p => p.Contains("notes.txt"));
            Assert.False(result.Failed);
            Assert.False(File.Exists(Shortcuts.StartMenuLink));
            Assert.Null(Registration.ReadInstallLocation());
        }

        [Fact]
        public async Task UninstallerInUseIsRemovedWithTheFolderOnceItHasExited()
        {
            await Install();
            // InUseFile names Uninstall.exe as the file still running. The engine is expected to
            // leave it and the marker in place, and FinishDeferred then removes the whole folder.
            var result = await Uninstall(new UninstallRequest(installDir) { InUseFile = In("Uninstall.exe") });

            Assert.Equal(new[] { ".bubbly-setup.json", "Uninstall.exe" }, Directory.GetFileSystemEntries(installDir).Select(Path.GetFileName).OrderBy(n => n));

            UninstallEngine.FinishDeferred(result);

            Assert.False(Directory.Exists(installDir));
            Assert.True(result.Success);
        }

        [Fact]
        public async Task ZipEntryThatEscapesTheStagingFolderIsRefused()
        {
            // The zip entry climbs two levels out of wherever it is unpacked. The install must
            // refuse the build before writing anything, so it leaves no install folder, no
            // evil.txt in the temp folder and nothing under root.
            backend.Offer("1.0.0", "evtalix-launcher.exe", "v1", "../../evil.txt", "x");

            var ex = await Assert.ThrowsAsync<SetupException>(() => Install());

            Assert.Contains("unsafe", ex.Message);
            Assert.False(Directory.Exists(installDir));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root)!, "evil.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        /// <summary>A copy of sleep named as the launcher, running from the install folder.</summary>
        private Process StartLauncher()
        {
            // The installed launcher is swapped for a copy of /bin/sleep started with "60", so a
            // real process runs from the install folder's executable for a minute. This needs a
            // Unix host that has /bin/sleep.
            File.Delete(In("evtalix-launcher.exe"));
            File.Copy("/bin/sleep", In("evtalix-launcher.exe"));
            return Process.Start(new ProcessStartInfo(In("evtalix-launcher.exe"), "60") { UseShellExecute = false });
        }

        [Fact]
        public async Task RunningLauncherIsClosedOnceTheUserAgrees()
        {
            await Install();
            using var launcher = StartLauncher();
            backend.Offer("2.0.0", "evtalix-launcher.exe", "v2");
            IReadOnlyList<string> asked = null;
            // The callback stores the paths it was asked about and agrees to close them.
            var engine = new InstallEngine { ConfirmCloseLauncher = (paths, ct) => { asked = paths; return Task.FromResult(true); } };

            await Install(engine);

            Assert.Equal(new[] { In("evtalix-launcher.exe") }, asked);
            Assert.True(launcher.HasExited);
            Assert.Equal("v2", File.ReadAllText(In("evtalix-launcher.exe")));
        }

        [Fact]
        public async Task RunningLauncherKeptOpenCancelsTheInstall()
        {
            await Install();
            using var launcher = StartLauncher();
            backend.Offer("2.0.0", "evtalix-launcher.exe", "v2");
            // Refusing to close is expected to cancel the install. ThrowsAnyAsync also accepts
            // subclasses such as TaskCanceledException. The 1.0.0 install must be left as it was,
            // and the finally block kills sleep so it does not outlive the test.
            var engine = new InstallEngine { ConfirmCloseLauncher = (paths, ct) => Task.FromResult(false) };
            try
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(engine));

                Assert.False(launcher.HasExited);
                Assert.Equal("1.0.0", InstallMarker.Read(installDir).Version);
                Assert.True(File.Exists(In("old.dll")));
                Assert.Equal(new[] { "EvtaLix Launcher" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
            }
            finally { launcher.Kill(); }
        }
    }
}
