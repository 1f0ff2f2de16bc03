using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace EvtaLix.Setup
{
	/// <summary>Knowledge of what a built app directory contains, shared by install and uninstall.</summary>
	internal static class BuildLayout
	{
		// Top-level files a Chromium-based build is made of. Extensions and folders cover the rest.
		private static readonly HashSet<string> Files = new(StringComparer.OrdinalIgnoreCase)
		{
			"evtalix-launcher.exe", "Uninstall.exe", "LICENSE", "LICENSES.chromium.html",
			"version", "vk_swiftshader_icd.json",
		};
		/// <summary>
		/// Any top-level file with one of these extensions counts as part of a build, whatever its
		/// name.
		/// </summary>
		private static readonly string[] Extensions = { ".dll", ".pak", ".bin", ".dat" };
		private static readonly HashSet<string> Dirs = new(StringComparer.OrdinalIgnoreCase)
		{ "locales", "resources", "swiftshader" };

		public static bool IsKnown(string name, bool isDir)
		{
			if (isDir) return Dirs.Contains(name);
			// The marker and its temp file count as known, so a rollback folder holding only them
			// can be removed.
			return Files.Contains(name)
				|| InstallMarker.IsMarkerFile(name)
				|| Extensions.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Everything this install owns: what its marker says, plus the given executable names.</summary>
		public static HashSet<string> Owned(InstallMarker? marker, params string?[] exeNames)
		{
			var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (marker != null)
			{
				set.UnionWith(marker.Entries);
				set.Add(marker.Executable);
			}
			foreach (var exe in exeNames)
				if (InstallMarker.IsExeName(exe)) set.Add(exe!);
			return set;
		}

		/// <summary>True for anything the install owns or that a build is known to contain.</summary>
		public static bool IsOurs(FileSystemInfo entry, HashSet<string> owned)
			=> owned.Contains(entry.Name) || IsKnown(entry.Name, entry is DirectoryInfo);

		/// <summary>
		/// Top-level names only; nothing below the first level is listed.
		/// </summary>
		public static List<string> TopLevelNames(string dir) => new DirectoryInfo(dir).GetFileSystemInfos().Select(i => i.Name).ToList();

		/// <summary>Directory junctions and symlinks; nothing we build should contain them, but never follow one.</summary>
		public static bool IsReparsePoint(FileSystemInfo info)
			=> (info.Attributes & FileAttributes.ReparsePoint) != 0;

		/// <summary>
		/// The executable installed in <paramref name="dir"/>: from the marker, then from the uninstall key,
		/// and only then the default.
		/// </summary>
		public static string InstalledExecutable(string dir, InstallMarker? marker)
		{
			// A marker, when present, wins over the registry even if they disagree.
			if (marker != null) return marker.Executable;
			try
			{
				using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EvtaLixLauncher");
				var location = key?.GetValue("InstallLocation") as string;
				var icon = key?.GetValue("DisplayIcon") as string;
				// The key is used only when its recorded location is this folder, so another
				// install's executable is never taken.
				if (!string.IsNullOrWhiteSpace(location) && !string.IsNullOrWhiteSpace(icon) && PathUtil.Same(location, dir))
				{
					// "C:\...\name.exe,0": strip the icon index.
					var path = icon.Trim();
					var comma = path.LastIndexOf(',');
					// Only a trailing number is stripped, so a path with a comma in a folder name
					// keeps it.
					if (comma > 0 && int.TryParse(path.Substring(comma + 1), out _)) path = path.Substring(0, comma);
					var name = Path.GetFileName(path.Trim().Trim('"'));
					if (InstallMarker.IsExeName(name)) return name!;
				}
			}
			catch (Exception ex) { Log.Warn($"Could not read the uninstall key: {ex.Message}"); }
			return "evtalix-launcher.exe";
		}

		/// <summary>True if <paramref name="path"/> is an Uninstall.exe shipped with this product.</summary>
		public static bool IsOurUninstaller(string path)
		{
			try
			{
				if (!File.Exists(path)) return false;
				var info = FileVersionInfo.GetVersionInfo(path);
				// Both product and company must match; a missing file or unreadable version info
				// counts as not ours.
				return info.ProductName == "EvtaLix Launcher" && info.CompanyName == "EvtaLix";
			}
			catch (Exception) { return false; }
		}
	}
}
