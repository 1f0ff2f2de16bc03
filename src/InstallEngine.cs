/*
 * Installs or updates the launcher in a chosen folder through one entry point, RunAsync. It checks
 * and probes the target, fetches the latest release, downloads it into a random temp folder and
 * unpacks it into a hidden staging folder beside the install folder. After closing any running
 * launcher, it copies the running setup program in as Uninstall.exe, writes the install marker
 * into the staged build, and swaps the build in by renaming. When a rename fails it copies item by
 * item instead. Progress fractions run 0 to 0.85 for the download and 0.85 to 0.97 for unpacking;
 * shortcut and uninstall entry failures only add warnings to the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvtaLix.Setup
{
    /// <summary>Puts the newest launcher build into place: download, unpack, stage next to the install folder, and only once a complete copy exists there, swap it in.</summary>
    internal sealed class InstallEngine
    {
        // Share of the progress bar the download takes; unpacking takes the next part.
        private const double DownloadShare = 0.85;
        /// <summary>
        /// Unpacking ends at 0.85 + 0.12 = 0.97, the same value the closing and finishing steps
        /// report.
        /// </summary>
        private const double UnpackShare = 0.12;

        /// <summary>Asks before the installer closes a running launcher; answers yes unless replaced.</summary>
        public ConfirmClose ConfirmCloseLauncher { get; set; } = (_, __) => Task.FromResult(true);

        /// <summary>
        /// Runs the steps strictly in order and returns the installed version, folder and
        /// executable path. Hard failures surface as SetupException or OperationCanceledException,
        /// while shortcut and uninstall entry problems are only collected in the result's warnings.
        /// </summary>
        public async Task<InstallResult> RunAsync(InstallRequest req, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            string installDir = PathUtil.Normalize(req.InstallDir);
            Log.Info($"Installing to '{installDir}' (backend {req.Backend}, shortcuts={req.Shortcuts}, desktop={req.DesktopShortcut}, register={req.Register})");

            // Checking and probing happen before anything is downloaded, so an unusable folder
            // fails at once.
            PrepareTarget(installDir);
            Leftovers.Clean(installDir, install: true);
            NoteOtherRegisteredInstall(installDir, req);

            string parent = Path.GetDirectoryName(installDir)!;
            string installName = Path.GetFileName(installDir);
            // Both folder names get a random suffix so a leftover from an earlier run can't
            // collide. Staging sits in the same parent as the install folder so that the final
            // swap can be a rename on one volume.
            string tempRoot = Path.Combine(Path.GetTempPath(), "LansaLin-" + FileOps.RandomSuffix());
            string staging = Path.Combine(parent, "." + installName + ".staging-" + FileOps.RandomSuffix());
            // Set only by PlaceBuild when neither the new build nor the previous install could be
            // put back; the finally block then keeps the staging folder instead of deleting it.
            bool keepStaging = false;
            try
            {
                progress.Report(new InstallProgress(Step.Checking, "Checking for the latest version…"));
                LauncherRelease release = await Net.FetchLatestAsync(req.Backend, ct).ConfigureAwait(false);
                Log.Info($"Latest launcher is v{release.Version}: {release.Url}");

                Directory.CreateDirectory(tempRoot);
                string zip = Path.Combine(tempRoot, "launcher-" + release.Version + ".zip");
                await Download(release, req.Backend, zip, progress, ct).ConfigureAwait(false);

                // Download finished; unpacking follows.
                progress.Report(new InstallProgress(Step.Unpacking, "Unpacking…", DownloadShare));
                // stagedRoot is either the staging folder or its single subfolder, so later steps
                // use it rather than staging.
                string stagedRoot = Extract(zip, staging, release.Executable, progress, ct);

                // The download is unpacked; nothing below reads the temp root.
                FileOps.TryDeleteTree(tempRoot);

                // Look for both the new build's executable and the one the current install recorded.
                string? inUseRelative = Directory.Exists(installDir) ? InstallMarker.Read(installDir)?.Executable : null;
                // The new executable name and the one recorded by the current install can differ.
                // The recorded name is null when there is no install folder or no readable marker,
                // and FindLauncher's IsExeName filter handles it.
                await CloseRunningLauncher(installDir, new[] { release.Executable, inUseRelative }, req.CloseLauncherAnywhere, progress, ct).ConfigureAwait(false);
                // A cancellation that arrived while waiting for the launcher to close stops here,
                // before anything in the install folder changes.
                ct.ThrowIfCancellationRequested();

                progress.Report(new InstallProgress(Step.Finishing, "Finishing up…", 0.97, null, false));

                string selfPath = Program.SelfPath;
                string uninstallerTarget = Path.Combine(stagedRoot, "Uninstall.exe");
                // Any file of that name the archive held is overwritten by the running setup
                // program.
                File.Copy(selfPath, uninstallerTarget, true);
                // The mark would prompt every time the uninstaller is started from Apps & features.
                FileOps.RemoveMarkOfTheWeb(uninstallerTarget);

                // The marker lists every top-level item of the staged build plus the marker file
                // itself; PlaceBuild reads it on the next update to tell launcher items from the
                // user's own.
                var marker = new InstallMarker(release.Version, release.Executable,
                    BuildLayout.TopLevelNames(stagedRoot).Append(".bubbly-setup.json"));
                marker.Write(stagedRoot);

                // After this returns, the new build is in installDir. keepStaging is passed by ref
                // so the value is set even when PlaceBuild throws after a failed rollback.
                PlaceBuild(stagedRoot, installDir, release, ref keepStaging);

                string exePath = Path.Combine(installDir, release.Executable);
                var result = new InstallResult(release.Version, installDir, exePath);

                if (req.Shortcuts) CreateShortcuts(exePath, installDir, req.DesktopShortcut, result);
                if (req.Register)
                {
                    try { Registration.Write(installDir, release.Version, release.Executable, req.Backend); }
                    catch (Exception ex)
                    {
                        Log.Error("Could not write the uninstall entry", ex);
                        result.Warnings.Add("The entry in Apps & features couldn't be created.");
                    }
                }

                progress.Report(new InstallProgress(Step.Done, "Done", 1, null, false));
                Log.Info("Installed EvtaLix Launcher v" + release.Version + " to " + installDir
                         + (result.Warnings.Count > 0 ? " with warnings: " + string.Join(" ", result.Warnings) : ""));
                return result;
            }
            finally
            {
                // On success the temp root is already gone; this covers failures and cancellations
                // that happen before the unpack finished.
                FileOps.TryDeleteTree(tempRoot);
                if (keepStaging) Log.Warn("Keeping the new build at " + staging + " (see the error above).");
                else FileOps.TryDeleteTree(staging);
            }
        }

        /// <summary>Logs when Apps & features lists the launcher in another folder than the one being set up.</summary>
        private static void NoteOtherRegisteredInstall(string installDir, InstallRequest req)
        {
            // Only relevant when this run is about to rewrite the uninstall entry.
            if (!req.Register) return;
            string? registered = Registration.ReadInstallLocation();
            if (registered is null || PathUtil.Same(registered, installDir)) return;
            // A registered folder that no longer exists or doesn't look like an install is ignored
            // without logging.
            if (!Directory.Exists(registered) || !PathUtil.LooksLikeInstall(registered, null)) return;

            Log.Warn("The launcher is also installed at '" + registered + "'. The Apps entry and shortcuts will point at '" + installDir
                     + "' from now on; the copy at '" + registered + "' is left as it is and can be removed with its own Uninstall.exe.");
        }

        /// <summary>Refuses unsuitable install locations, and writes a probe file so a read-only folder fails here instead of mid-copy.</summary>
        private static void PrepareTarget(string installDir)
        {
            // A non-null reason is shown to the user, with the folder in the detail text.
            string? why = PathUtil.WhyNotAnInstallDir(installDir, strict: true);
            if (why is not null) throw new SetupException(why, "Install folder: " + installDir);

            string parent = Path.GetDirectoryName(installDir)!;
            try
            {
                Directory.CreateDirectory(parent);
                // The probe goes in the parent because the install folder may not exist yet, and
                // the staging and set-aside folders are created there too.
                string probe = Path.Combine(parent, ".bgl-write-test-" + FileOps.RandomSuffix());
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new SetupException("Setup can't write to that folder. Pick a folder in your user profile (the default location always works).", parent + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Relays downloader callbacks as progress at most every 100 ms, except that a callback
        /// with done reaching total is reported regardless of timing.
        /// </summary>
        private static async Task Download(LauncherRelease release, Uri backend, string zip, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            var clock = Stopwatch.StartNew();
            // Starting 1000 ms in the past lets the very first callback report immediately.
            long lastReport = -1000;
            long speedMark = 0, speedBytes = 0;
            double speed = 0; // bytes per second, smoothed
            await Net.DownloadAsync(release.Url, backend, zip, release.Size, (done, total) =>
            {
                long now = clock.ElapsedMilliseconds;
                bool complete = total.HasValue && done >= total.Value;
                if (now - lastReport < 100 && !complete) return; // don't flood the UI

                // Speed is resampled every 500 ms and smoothed with 70% old and 30% new. For
                // example, a previous 2,000,000 B/s and a fresh sample of 4,000,000 B/s give
                // 2,600,000 B/s.
                if (now - speedMark >= 500)
                {
                    double inst = (done - speedBytes) * 1000.0 / Math.Max(1, now - speedMark);
                    // The first sample is taken as is, so the rate isn't pulled up from zero.
                    speed = speed <= 0 ? inst : speed * 0.7 + inst * 0.3;
                    speedMark = now;
                    speedBytes = done;
                }
                lastReport = now;
                string label = total.HasValue ? $"Downloading {Fmt.MB(done)} of {Fmt.MB(total.Value)} MB" : $"Downloading {Fmt.MB(done)} MB";
                // With an unknown or zero total the fraction is null and the bar shows no fixed
                // position. Otherwise, for example, 40 MB of 80 MB gives 0.85 × 0.5 = 0.425.
                double? fraction = (total is > 0) ? DownloadShare * Math.Min(1.0, (double)done / total.Value) : null;
                string? rate = speed > 0 ? Fmt.MB((long)speed) + " MB/s" : null;
                progress.Report(new InstallProgress(Step.Downloading, label, fraction, rate));
            }, ct).ConfigureAwait(false);
            Log.Info($"Downloaded {new FileInfo(zip).Length} bytes in {clock.Elapsed.TotalSeconds:0.0}s");
        }

        /// <summary>Unpacks the release entry by entry with progress, refusing entries that would land outside the staging folder. Returns the directory holding the launcher: the destination itself, or the single top-level folder when the archive was made with one.</summary>
        private static string Extract(string zipPath, string staging, string exe, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(staging);
            // The trailing separator makes the prefix check reject sibling folders whose names
            // only begin with the staging name, such as C:\a\stage2 against C:\a\stage.
            string stagingPrefix = PathUtil.Normalize(staging) + Path.DirectorySeparatorChar;
            try
            {
                using ZipArchive archive = ZipFile.OpenRead(zipPath);
                // Uncompressed sizes are summed for the percentage. Max(1, …) avoids dividing by
                // zero for an empty archive or one holding only folders.
                long totalBytes = Math.Max(1, archive.Entries.Sum(e => e.Length));
                long doneBytes = 0;
                var clock = Stopwatch.StartNew();
                long lastReport = -1000;
                // One buffer is reused for every entry.
                var copyBuf = new byte[64 * 1024];
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // Folder entries may end with either separator depending on the tool that made
                    // the archive.
                    bool isDir = entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
                    string destination;
                    // GetFullPath resolves ".." segments, so the prefix check below sees where the
                    // entry would really land.
                    try { destination = Path.GetFullPath(Path.Combine(staging, entry.FullName)); }
                    catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                    {
                        throw new SetupException("The download is damaged. Please try again.", "Bad entry name in the zip: '" + entry.FullName + "'", ex);
                    }
                    // Entries are refused if they would land outside the staging folder.
                    if (!destination.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // An entry that resolves to the staging folder itself is skipped rather
                        // than refused.
                        if (isDir && PathUtil.Same(destination, staging)) continue; // an entry naming the folder itself
                        throw new SetupException("The download contains unsafe file paths, so setup refused to unpack it.", "Zip entry escapes the destination: '" + entry.FullName + "'");
                    }
                    if (isDir) Directory.CreateDirectory(destination);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        using (var input = entry.Open())
                        using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                        {
                            int n;
                            while ((n = input.Read(copyBuf, 0, copyBuf.Length)) > 0)
                            {
                                output.Write(copyBuf, 0, n);
                                doneBytes += n;
                                long now = clock.ElapsedMilliseconds;
                                // Cancellation is checked inside the 100 ms throttle as well, so a
                                // large entry can be cancelled mid-copy.
                                if (now - lastReport >= 100)
                                {
                                    lastReport = now;
                                    ct.ThrowIfCancellationRequested();
                                    // For example, 30 MB done of 60 MB gives a bar position of
                                    // 0.85 + 0.12 × 0.5 = 0.91 with the detail "50%".
                                    double share = Math.Min(1.0, (double)doneBytes / totalBytes);
                                    progress.Report(new InstallProgress(Step.Unpacking, "Unpacking…", DownloadShare + UnpackShare * share,
                                        ((int)(share * 100)).ToString(System.Globalization.CultureInfo.CurrentCulture) + "%"));
                                }
                            }
                        }
                        // Restoring timestamps is best effort; a failure is ignored.
                        try { File.SetLastWriteTime(destination, entry.LastWriteTime.DateTime); } catch { }
                    }
                }
                Log.Info($"Unpacked {archive.Entries.Count} entries ({doneBytes} bytes) to {staging}");
            }
            catch (InvalidDataException ex) { throw new SetupException("The download is damaged. Please try again.", ex.Message, ex); }

            // Accepted layouts are the executable at the root, or a single top-level folder
            // holding it with no loose files beside it; anything else is treated as incomplete.
            if (File.Exists(Path.Combine(staging, exe))) return staging;
            string[] dirs = Directory.GetDirectories(staging);
            if (dirs.Length == 1 && Directory.GetFiles(staging).Length == 0 && File.Exists(Path.Combine(dirs[0], exe)))
                return dirs[0];
            throw new SetupException("The download looks incomplete (the launcher program is missing from it). Please try again.",
                                     "'" + exe + "' was not found in the unpacked build.");
        }

        /// <summary>Closes every running launcher found for the install folder (or wherever it runs from, with <paramref name="anyLocation"/>), after asking for confirmation. <paramref name="exeNames"/> are the executable names to look for.</summary>
        private async Task CloseRunningLauncher(string installDir, string?[] exeNames, bool anyLocation, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            // The finally block disposes every process handle found, even on an early return or a
            // throw.
            List<(Process Process, string ExePath)> running = FindLauncher(installDir, exeNames, anyLocation);
            try
            {
                if (running.Count == 0) return;
                Log.Info("Launcher is running: " + string.Join(", ", running.Select(r => $"{r.Process.Id} {r.ExePath}")));
                progress.Report(new InstallProgress(Step.Closing, "Waiting for EvtaLix Launcher to close…", 0.97));

                // Several processes can share one executable, so each distinct path is shown once,
                // compared case-insensitively.
                List<string> given = running.Select(r => r.ExePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Declining is reported as OperationCanceledException, the same as a cancelled
                // install.
                if (!await ConfirmCloseLauncher(given, ct).ConfigureAwait(false))
                    throw new OperationCanceledException("The user chose not to close the launcher.");
                progress.Report(new InstallProgress(Step.Closing, "Closing EvtaLix Launcher…", 0.97));

                // A false result ends the install before any file in the install folder is
                // touched.
                if (!LauncherProcesses.CloseAll(running, ct))
                    throw new SetupException("EvtaLix Launcher is still running. Quit it from its icon in the taskbar tray, then try again.");
            }
            finally
            {
                foreach ((Process Process, string ExePath) r in running) r.Process.Dispose();
            }
        }

        /// <summary>
        /// Collects running processes for each distinct name that passes InstallMarker.IsExeName.
        /// Names are compared case-insensitively, so equal old and new executable names are
        /// searched once.
        /// </summary>
        internal static List<(Process Process, string ExePath)> FindLauncher(string installDir, IEnumerable<string> exeNames, bool anyLocation)
        {
            var running = new List<(Process Process, string ExePath)>();
            foreach (string exe in exeNames.Where(InstallMarker.IsExeName).Select(n => n).Distinct(StringComparer.OrdinalIgnoreCase))
                running.AddRange(LauncherProcesses.Find(installDir, exe, anyLocation));
            return running;
        }

        /// <summary>Puts the staged build where the launcher lives, then removes what is left of the previous build.</summary>
        private static void PlaceBuild(string stagedRoot, string installDir, LauncherRelease release, ref bool keepStaging)
        {
            string parent = Path.GetDirectoryName(installDir)!;
            // On a fresh install the staged build is renamed into place. If that fails it is
            // copied, with the ownership set built without a marker.
            if (!Directory.Exists(installDir))
            {
                try { FileOps.Retry(() => Directory.Move(stagedRoot, installDir), "Moving the new build into place"); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Fall back to copying.
                    Log.Warn("Rename into place failed, copying instead: " + ex.Message);
                    CopyInPlace(stagedRoot, installDir, release, BuildLayout.Owned(null));
                }
                return;
            }

            // What the existing install seems to own: its own manifest, the new executable, and the staged build's top-level items.
            HashSet<string> oldOwned = BuildLayout.Owned(InstallMarker.Read(installDir), release.Executable);
            oldOwned.UnionWith(BuildLayout.TopLevelNames(stagedRoot));

            // Rename swap: the whole folder is switched at once, and roll back if the new build cannot be moved in.
            string old = Path.Combine(parent, "." + Path.GetFileName(installDir) + ".old-" + FileOps.RandomSuffix());
            bool movedAside = false;
            try
            {
                FileOps.Retry(() => Directory.Move(installDir, old), "Moving the previous install aside");
                movedAside = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Something holds a handle inside the folder; fall back to copying in place below.
                Log.Warn("Could not move the previous install aside: " + ex.Message);
            }

            // If moving aside failed, installDir is still intact and CopyInPlace updates it item
            // by item.
            if (movedAside)
            {
                try { FileOps.Retry(() => Directory.Move(stagedRoot, installDir), "Moving the new build into place"); }
                catch (Exception ex)
                {
                    // Put the previous install back.
                    Log.Error("Could not move the new build into place; restoring the previous install", ex);
                    // Restoring gets 10 attempts, since a failure here leaves no install in the
                    // folder.
                    try { FileOps.Retry(() => Directory.Move(old, installDir), "Restoring the previous install", attempts: 10); }
                    catch (Exception ex2)
                    {
                        Log.Error("Could not restore the previous install from " + old, ex2);
                        // Both the staged build and the set-aside install are kept, and both paths
                        // go into the error detail, so neither copy is lost.
                        keepStaging = true;
                        throw new SetupException("Setup couldn't put the new files in place or the previous ones back. Restart your PC and run setup again; it picks up where this left off.",
                                                 ex.Message + " | Previous install: " + old + " | New build: " + stagedRoot, ex);
                    }
                    throw new SetupException("Setup couldn't put the new files in place. Please try again.", ex.Message, ex);
                }

                // Carry over what the previous install held that isn't part of the launcher, then remove the rest.
                List<string> foreign = MoveForeignEntries(old, installDir, oldOwned);
                if (foreign.Count > 0)
                    Log.Warn("Left the previous install at " + old + ", because these couldn't be moved over: "
                             + string.Join(", ", foreign) + ". The next run of setup tries again.");
                else if (!FileOps.TryDeleteTree(old))
                    Log.Warn("Left the previous install behind at " + old);
                return;
            }
            CopyInPlace(stagedRoot, installDir, release, oldOwned);
        }

        /// <summary>Moves what in the old install isn't part of the launcher into the new install folder. Returns the names it could not move.</summary>
        internal static List<string> MoveForeignEntries(string from, string to, HashSet<string> owned)
        {
            // Only top-level entries are considered. An existing target is never overwritten; its
            // name is reported as kept instead.
            var kept = new List<string>();
            foreach (FileSystemInfo entry in new DirectoryInfo(from).GetFileSystemInfos())
            {
                if (BuildLayout.IsOurs(entry, owned)) continue;
                string target = Path.Combine(to, entry.Name);
                if (File.Exists(target) || Directory.Exists(target))
                {
                    Log.Warn("Not moving " + entry.FullName + ": " + target + " already exists.");
                    kept.Add(entry.Name);
                    continue;
                }
                try
                {
                    if (entry is DirectoryInfo) FileOps.Retry(() => Directory.Move(entry.FullName, target), "Moving " + entry.FullName);
                    else FileOps.Retry(() => File.Move(entry.FullName, target), "Moving " + entry.FullName);
                    Log.Info("Kept " + entry.Name + " (not part of the launcher): moved it into " + to);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warn("Could not move " + entry.FullName + " into " + to + ": " + ex.Message);
                    kept.Add(entry.Name);
                }
            }
            return kept;
        }

        /// <summary>Fallback when the folder could not be renamed: update items in place. Only items the new build contains are replaced (directory trees are mirrored), owned items the new build no longer has are removed, and the install's own manifest is rewritten last.</summary>
        private static void CopyInPlace(string stagedRoot, string installDir, LauncherRelease release, HashSet<string> oldOwned)
        {
            try
            {
                // Creating the folder covers the fresh-install fallback, where installDir doesn't
                // exist yet.
                Directory.CreateDirectory(installDir);
                List<FileSystemInfo> stagedEntries = new DirectoryInfo(stagedRoot).GetFileSystemInfos()
                    .Where(i => !InstallMarker.IsMarkerFile(i.Name)).ToList();
                var stagedNames = new HashSet<string>(stagedEntries.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
                // The executable goes last; its old copy is dropped up front in case the name changed.
                string exe = release.Executable;
                // The first manifest is written before anything is replaced and lists both old and
                // new items. If copying stops halfway, a later run still treats every item of
                // either build as the launcher's.
                var manifest = new InstallMarker(release.Version, exe, oldOwned.Concat(stagedNames).Append(".bubbly-setup.json"));
                manifest.Write(installDir);
                // Every executable the old install owned is deleted, plus the new executable name.
                // For example, an old A.exe is removed even when the new build ships B.exe.
                foreach (string stale in oldOwned.Where(InstallMarker.IsExeName).Append(exe))
                    FileOps.DeleteFile(Path.Combine(installDir, stale));
                // Copy order is Uninstall.exe first, then folders, then other files, and the
                // launcher executable last. That way the executable reappears only after the rest
                // of the build is in place.
                foreach (FileSystemInfo entry in stagedEntries.OrderBy(i => string.Equals(i.Name, "Uninstall.exe", StringComparison.OrdinalIgnoreCase) ? 0 : string.Equals(i.Name, exe, StringComparison.OrdinalIgnoreCase) ? 3 : i is DirectoryInfo ? 1 : 2))
                {
                    string target = Path.Combine(installDir, entry.Name);
                    if (entry is DirectoryInfo) MirrorDir(entry.FullName, target);
                    else CopyFile(entry.FullName, target);
                }
                // Removes owned items the new build no longer has. Marker files and items the
                // launcher doesn't own stay.
                foreach (FileSystemInfo entry in new DirectoryInfo(installDir).GetFileSystemInfos())
                {
                    if (!stagedNames.Contains(entry.Name) && !InstallMarker.IsMarkerFile(entry.Name) && BuildLayout.IsOurs(entry, oldOwned))
                        FileOps.DeleteTree(entry.FullName);
                }
                // The final manifest lists only the new build's items, replacing the combined one
                // written above.
                new InstallMarker(release.Version, exe, stagedNames.Append(".bubbly-setup.json")).Write(installDir);
                Log.Info("Copied the new build into " + installDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new SetupException("Some launcher files are in use, so setup couldn't replace them. Restart your PC and run setup again.", ex.Message, ex);
            }
        }

        /// <summary>
        /// Makes dst match src recursively. A reparse point or file in the way is removed first,
        /// each source item is copied, then anything in dst not in src is deleted; names compare
        /// case-insensitively.
        /// </summary>
        private static void MirrorDir(string src, string dst)
        {
            var dstInfo = new DirectoryInfo(dst);
            // A reparse point is removed and recreated as a real folder, so the copy doesn't write
            // into wherever it points.
            if (dstInfo.Exists && BuildLayout.IsReparsePoint(dstInfo)) FileOps.DeleteTree(dst);
            else if (File.Exists(dst)) FileOps.DeleteFile(dst);
            Directory.CreateDirectory(dst);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileSystemInfo entry in new DirectoryInfo(src).GetFileSystemInfos())
            {
                names.Add(entry.Name);
                string target = Path.Combine(dst, entry.Name);
                if (entry is DirectoryInfo) MirrorDir(entry.FullName, target);
                else CopyFile(entry.FullName, target);
            }
            foreach (FileSystemInfo entry in new DirectoryInfo(dst).GetFileSystemInfos())
            {
                if (!names.Contains(entry.Name)) FileOps.DeleteTree(entry.FullName);
            }
        }

        /// <summary>Overwrites a file (clearing a read-only attribute that can otherwise block it), replacing a folder that is in the way.</summary>
        private static void CopyFile(string src, string dst)
        {
            // A folder with the target's name is removed first, because File.Copy can't overwrite
            // a directory.
            if (Directory.Exists(dst)) FileOps.DeleteTree(dst);
            // Up to 8 attempts, for files briefly held by another process.
            FileOps.Retry(() =>
            {
                if (File.Exists(dst))
                {
                    var attrs = File.GetAttributes(dst);
                    // File.Copy with overwrite fails on a read-only target, so the attribute is
                    // cleared first.
                    if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(dst, attrs & ~FileAttributes.ReadOnly);
                }
                File.Copy(src, dst, true);
            }, "Copying " + Path.GetFileName(src), attempts: 8);
        }

        /// <summary>
        /// Each shortcut is attempted on its own; a failure adds a warning and the next one is
        /// still tried.
        /// </summary>
        private static void CreateShortcuts(string exePath, string installDir, bool desktop, InstallResult result)
        {
            var links = new List<string> { Shortcuts.StartMenuLink };
            if (desktop) links.Add(Shortcuts.DesktopLink);
            foreach (string link in links)
            {
                try { Shortcuts.Create(link, exePath, installDir); Log.Info("Created shortcut " + link); }
                catch (Exception ex)
                {
                    Log.Error("Could not create shortcut " + link, ex);
                    result.Warnings.Add("The shortcut " + link + " couldn't be created.");
                }
            }
        }
    }
}
