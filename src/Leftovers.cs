using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace EvtaLix.Setup
{
	/// <summary>Detritus that older setups (and interrupted updates) leave behind.</summary>
	internal static class Leftovers
	{
		/// <summary>
		/// Exactly eight hex digits after the prefix, so folders that only start the same way are
		/// left.
		/// </summary>
		private static readonly Regex TempDir = new Regex("^LansaLin-[0-9a-f]{8}$", RegexOptions.IgnoreCase);

		/// <summary>
		/// Removes detritus around <paramref name="installDir"/>: rollback folders (<c>.&lt;name&gt;.old-…</c>)
		/// and staging folders (<c>.&lt;name&gt;.staging-…</c>) beside it, and temp folders in %TEMP%
		/// (<c>LansaLin-…</c>) that were never cleaned up.
		///
		/// Rollback folders that hold files setup didn't install, or that can't be removed in full, are
		/// kept and returned, so the caller can tell the user. Every removal is logged.
		///
		/// When <paramref name="install"/> is true and no install exists, a rollback folder that looks like
		/// one is put back rather than deleted.
		/// </summary>
		public static List<string> Clean(string installDir, bool install)
		{
			var keep = new List<string>();
			var parent = Path.GetDirectoryName(installDir)!;
			var name = Path.GetFileName(installDir);
			// The install's own name is escaped, so characters in it that mean something to a
			// regex match literally.
			var rollback = new Regex("^" + Regex.Escape("." + name + ".") + @"(old|staging)-[0-9a-f]{8}$",
				RegexOptions.IgnoreCase);

			try
			{
				if (Directory.Exists(parent))
					foreach (var dir in new DirectoryInfo(parent).GetDirectories())
					{
						var match = rollback.Match(dir.Name);
						if (!match.Success) continue;

						// Links are never followed or deleted, so a junction cannot lead the
						// removal outside the folder.
						if (BuildLayout.IsReparsePoint(dir))
						{
							Log.Warn($"Skipping {dir.FullName}: it is a link.");
						}
						else if (match.Groups[1].Value.Equals("staging", StringComparison.OrdinalIgnoreCase))
						{
							// Staging folders are removed whole, without checking ownership, and
							// are never reported when that fails.
							if (FileOps.TryDeleteTree(dir.FullName)) Log.Info($"Removed leftover {dir.FullName}");
						}
						else if (!CleanOld(dir, installDir, install))
						{
							keep.Add(dir.FullName); // still holds files worth keeping; say so
						}
					}
			}
			catch (Exception ex) { Log.Warn($"Could not look for leftovers next to {installDir}: {ex.Message}"); }

			try
			{
				foreach (var dir in new DirectoryInfo(Path.GetTempPath()).GetDirectories("LansaLin-*"))
				{
					if (!TempDir.IsMatch(dir.Name) || BuildLayout.IsReparsePoint(dir)) continue;
					if (FileOps.TryDeleteTree(dir.FullName)) Log.Info($"Removed leftover {dir.FullName}");
				}
			}
			catch (Exception ex) { Log.Warn($"Could not look for leftovers in %TEMP%: {ex.Message}"); }

			return keep;
		}

		/// <summary>Empties or removes one rollback folder.</summary>
		/// <returns>True once the folder is gone.</returns>
		private static bool CleanOld(DirectoryInfo old, string installDir, bool install)
		{
			// With no install in place, a rollback folder that looks like one is put back instead.
			if (install && !Directory.Exists(installDir) && PathUtil.LooksLikeInstall(old.FullName, null))
			{
				try
				{
					// A restore that still fails falls through to normal cleanup of the rollback
					// folder.
					FileOps.Retry(() => Directory.Move(old.FullName, installDir), $"Restoring {old.FullName}", 5, 200);
					Log.Info($"Restored the previous install from {old.FullName} to {installDir}");
					return true; // it has become the install; nothing left to clean up
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					Log.Warn($"Could not restore {old.FullName}: {ex.Message}");
				}
			}

			// Ownership comes from the rollback folder's own marker, which may differ from the
			// current install's.
			var owned = BuildLayout.Owned(InstallMarker.Read(old.FullName));

			// During install, the user's files in the rollback folder are moved into the live
			// install first, so only setup's files remain here.
			if (install && Directory.Exists(installDir) && PathUtil.LooksLikeInstall(installDir, null))
				InstallEngine.MoveForeignEntries(old.FullName, installDir, owned);

			bool failedHere = false;
			var stillHere = new List<string>();
			foreach (var info in old.GetFileSystemInfos())
			{
				if (!BuildLayout.IsOurs(info, owned)) { stillHere.Add(info.Name); continue; } // not ours: never remove
				try { FileOps.DeleteTree(info.FullName); }
				catch (Exception ex) { failedHere = true; Log.Warn($"Could not remove {info.FullName}: {ex.Message}"); }
			}

			// The folder is removed only when nothing foreign remains and every delete worked.
			if (stillHere.Count == 0 && !failedHere && FileOps.TryDeleteTree(old.FullName))
			{
				Log.Info($"Removed leftover {old.FullName}");
				return true;
			}
			if (stillHere.Count > 0)
				Log.Warn($"Kept {old.FullName}: it holds files setup didn't install ({string.Join(", ", stillHere)}).");
			return false;
		}
	}
}
