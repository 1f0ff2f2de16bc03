/*
 * Uninstalls the launcher in a fixed order: it checks that the folder looks like an install,
 * closes running copies after asking, removes shortcuts and startup entries, sweeps leftover
 * folders, deletes the files setup owns, then removes the uninstall key and optionally the user
 * data. Later problems are gathered into an UninstallResult rather than thrown. A refusal or a
 * cancellation throws before anything is removed. Entries setup doesn't own are left in place and
 * listed, and the folder then keeps a fresh marker that claims none of them. When InUseFile still
 * exists, it and the folder are left for FinishDeferred.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvtaLix.Setup
{
	/// <summary>Removes a EvtaLix Launcher install, and optionally the user's data.</summary>
	internal sealed class UninstallEngine
	{
		/// <summary>
		/// Asked with the distinct paths of running launcher processes before any is closed;
		/// returning false cancels the whole uninstall. The default answers yes without asking.
		/// </summary>
		public ConfirmClose ConfirmCloseLauncher { get; set; } = (_, __) => Task.FromResult(true);

		public async Task<UninstallResult> RunAsync(UninstallRequest req, IProgress<InstallProgress> progress, CancellationToken ct)
		{
			var result = new UninstallResult();
			var dir = PathUtil.Normalize(req.InstallDir);
			var marker = Directory.Exists(dir) ? InstallMarker.Read(dir) : null;
			// The marker comes first, then the uninstall key, then the default. The name it gives
			// decides which processes are closed, which file is deleted first and whether the
			// uninstall key is kept.
			var exeName = BuildLayout.InstalledExecutable(dir, marker);

			Log.Info($"Uninstalling from '{dir}' (exe={exeName}, deleteUserData={req.DeleteUserData}, shortcuts={req.Shortcuts}, register={req.Register})");

			// Throws before anything is closed or deleted when the folder fails the install
			// checks.
			EnsureSafeToDelete(dir, exeName);

			progress.Report(new InstallProgress(Step.Closing, "Closing EvtaLix Launcher…", 0.1, indeterminate: true));
			// Close any running copy before removing files so the delete can succeed.
			var running = InstallEngine.FindLauncher(dir, new[] { exeName, "evtalix-launcher.exe" }, anyLocation: false);
			try
			{
				if (running.Count > 0)
				{
					// Several processes can share one exe path, so the user is asked about each
					// path only once.
					var names = running.Select(r => r.ExePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
					if (!await ConfirmCloseLauncher(names, ct).ConfigureAwait(false))
						throw new OperationCanceledException("The user chose not to close the launcher.");
					if (!LauncherProcesses.CloseAll(running, ct))
						throw new SetupException(
							"EvtaLix Launcher is still running. Quit it from its icon in the taskbar tray, then try again.");
				}
			}
			finally
			{
				// Process handles are released whether closing succeeded, failed or was cancelled.
				foreach (var r in running) r.Process.Dispose();
			}
			ct.ThrowIfCancellationRequested();

			if (req.Shortcuts)
			{
				progress.Report(new InstallProgress(Step.Finishing, "Removing shortcuts…", 0.25));
				try { Shortcuts.RemoveTargeting(dir); }
				catch (Exception ex) { Log.Error("Could not remove shortcuts", ex); result.Problems.Add("Some shortcuts couldn't be removed."); result.Failed = true; }
			}

			if (req.Register)
			{
				// Distinct keeps the same entry from being removed twice when the installed name
				// is the default.
				foreach (var name in new[] { exeName, "evtalix-launcher.exe" }.Distinct(StringComparer.OrdinalIgnoreCase))
				{
					try { Registration.RemoveRunEntries(dir, name); }
					catch (Exception ex) { Log.Error("Could not remove the startup entry", ex); }
				}
			}

			progress.Report(new InstallProgress(Step.Finishing, "Removing files…", 0.45));

			// Always sweep up rollback and staging folders beside the install and temp folders older
			// setups left behind.
			foreach (var leftover in Leftovers.Clean(dir, install: false))
				result.Problems.Add($"A leftover folder from an earlier setup holds files setup didn't install, so it was kept: {leftover}");

			// A missing folder skips file removal, but keys and user data are still handled, so a
			// half-removed install can be cleaned up by running again.
			if (Directory.Exists(dir))
				RemoveFiles(dir, exeName, marker, req.InUseFile, result);

			// The uninstall key stays while the executable is still on disk, for example when
			// deleting it failed, so the install can still be found and removed later.
			if (req.Register && !File.Exists(Path.Combine(dir, exeName)))
			{
				try { Registration.RemoveUninstallKeyFor(dir); }
				catch (Exception ex) { Log.Error("Could not remove the uninstall entry", ex); result.Problems.Add("The entry in Apps & features couldn't be removed."); result.Failed = true; }
			}

			if (req.DeleteUserData)
			{
				progress.Report(new InstallProgress(Step.Finishing, "Removing your games and settings…", 0.75));
				var userData = Product.UserDataDir;
				if (Directory.Exists(userData))
				{
					// A partial failure here is reported but doesn't stop the rest of the run.
					try { FileOps.DeleteTree(userData); Log.Info($"Removed {userData}"); }
					catch (Exception ex)
					{
						Log.Error($"Could not remove all of {userData}", ex);
						result.Problems.Add($"Some of your games and settings in {userData} couldn't be removed.");
						result.Failed = true;
					}
				}
			}

			progress.Report(new InstallProgress(Step.Done, "Done", 1));
			Log.Info(result.Success ? "Uninstall complete." : $"Uninstall finished with notes: {string.Join(" ", result.Problems)}");
			return result;
		}

		// ---------------------------------------------------------------------

		private static void RemoveFiles(string dir, string exeName, InstallMarker marker, string? inUse,
			UninstallResult result)
		{
			// Owned names come from the marker's entries, its executable and the resolved exe
			// name. Any other entry counts as ours only when it matches the known build layout.
			var owned = BuildLayout.Owned(marker, exeName);
			var ours = new List<FileSystemInfo>();

			// Only top-level entries are judged; a directory counted as ours is deleted with
			// everything inside it.
			foreach (var info in new DirectoryInfo(dir).GetFileSystemInfos())
			{
				if (InstallMarker.IsMarkerFile(info.Name)) continue; // removed last, so an interrupted removal can be resumed
				if (inUse != null && PathUtil.Same(info.FullName, inUse)) continue; // removed once it has exited

				if (BuildLayout.IsOurs(info, owned))
					ours.Add(info);
				else
					result.LeftBehind.Add(info.Name);
			}

			// Remove the exe first.
			var anyFailed = false;
			// The exe gets key 0 and every other entry key 1; OrderBy is stable, so the rest keep
			// their listing order.
			foreach (var info in ours.OrderBy(e => string.Equals(e.Name, exeName, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
			{
				try { FileOps.DeleteTree(info.FullName); }
				catch (Exception ex) { anyFailed = true; Log.Error($"Could not remove {info.FullName}", ex); }
			}

			// Say what we kept as well as why.
			if (anyFailed)
			{
				result.Problems.Add($"Some files in {dir} couldn't be removed.");
				result.Failed = true;
			}
			if (result.LeftBehind.Count > 0)
			{
				Log.Info($"Left in {dir} because setup didn't install them: {string.Join(", ", result.LeftBehind)}");
				var names = result.LeftBehind.Take(5).ToList();
				// With 8 left-behind names, the first 5 are listed, followed by " and 3 more".
				var more = result.LeftBehind.Count > names.Count ? $" and {result.LeftBehind.Count - names.Count} more" : "";
				result.Problems.Add($"These weren't installed by setup, so they were left in {dir}: {string.Join(", ", names)}{more}");
			}

			// After any failure the marker and folder are kept, so a later run can still recognise
			// the install and finish it.
			if (anyFailed) return;

			// The in-use file still exists, so the folder can't be emptied yet; the folder and the
			// file are stored for FinishDeferred.
			if (inUse != null && File.Exists(inUse))
			{
				result.DeferredDir = dir;
				result.DeferredFile = inUse;
				Log.Info($"Removing {inUse} once it has exited.");
			}
			else
			{
				FinishRemoval(dir, exeName, marker, result);
			}
		}

		public static void FinishDeferred(UninstallResult result)
		{
			// Does nothing unless RemoveFiles deferred the final step.
			if (result.DeferredDir == null) return;
			var dir = result.DeferredDir;
			try
			{
				if (result.DeferredFile != null) FileOps.DeleteFile(result.DeferredFile);
				var marker = InstallMarker.Read(dir);
				// The marker is read again here, and the default exe name is used when it is
				// missing.
				FinishRemoval(dir, marker?.Executable ?? "evtalix-launcher.exe", marker, result);
			}
			catch (Exception ex) { Log.Error($"Could not finish removing {dir}", ex); result.Problems.Add($"Some files in {dir} couldn't be removed."); result.Failed = true; }
		}

		private static void FinishRemoval(string dir, string exeName, InstallMarker? marker, UninstallResult result)
		{
			try
			{
				// With nothing left behind, the marker goes last and the folder is deleted
				// non-recursively, so an entry that appears unexpectedly makes the delete fail
				// instead of being lost.
				if (result.LeftBehind.Count == 0)
				{
					InstallMarker.Delete(dir);
					FileOps.Retry(() => { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: false); }, $"Removing {dir}");
					Log.Info($"Removed {dir}");
				}
				else
				{
					// Keep the folder, but leave a marker that claims none of the remaining files.
					new InstallMarker(marker?.Version ?? "", exeName, new[] { InstallMarker.FileName }).Write(dir);
					Log.Info($"Kept {dir} for the files setup didn't install.");
				}
			}
			catch (Exception ex) { Log.Error($"Could not finish removing {dir}", ex); result.Problems.Add($"Some files in {dir} couldn't be removed."); result.Failed = true; }
		}

		// ---------------------------------------------------------------------

		/// <summary>Refuses to operate on anything that doesn't look like our install.</summary>
		public static void EnsureSafeToDelete(string dir, string? exeName = null)
		{
			// PathUtil's general path checks come first. An existing folder must also pass
			// LooksLikeInstall for the given exe name. A missing folder skips that second check,
			// so an install that is already gone can still be cleaned up.
			var why = PathUtil.WhyNotAnInstallDir(dir);
			if (why != null) throw new SetupException("That folder doesn't look like a EvtaLix Launcher install, so nothing was removed.", $"{dir}: {why}");

			if (Directory.Exists(dir) && !PathUtil.LooksLikeInstall(dir, exeName))
				throw new SetupException(
					"That folder doesn't look like a EvtaLix Launcher install, so nothing was removed.",
					$"{dir} has no setup marker ({InstallMarker.FileName}), no {exeName ?? "evtalix-launcher.exe"} and no Uninstall.exe from EvtaLix.");
		}
	}
}
