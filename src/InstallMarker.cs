/*
 * Reads and writes the JSON record an install keeps of its version, main executable and top-level
 * entry names, so uninstall and cleanup can tell what setup put in a folder. Read accepts only a
 * file whose product field matches, falls back to defaults for bad fields and returns null on any
 * error. Write saves to a temp file and then swaps it in with retries. The static name checks
 * filter entries and executables so that each recorded name is a single plain file name inside
 * that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace EvtaLix.Setup
{
	/// <summary>The JSON file setup leaves in an install, recording what it put there.</summary>
	internal sealed class InstallMarker
	{
		public const string FileName = ".bubbly-setup.json";
		private const string TempName = ".bubbly-setup.json.tmp";

		public InstallMarker(string version, string executable, IEnumerable<string> entries)
		{
			Version = version;
			Executable = executable;
			// Empty names, "." and "..", and names with path separators or other invalid
			// characters are dropped, so no entry can point outside the folder; comparison ignores
			// case, as Windows names do.
			Entries = new HashSet<string>(entries.Where(IsPlainName), StringComparer.OrdinalIgnoreCase);
		}

		public string Version { get; }
		public string Executable { get; }
		public HashSet<string> Entries { get; }

		public static InstallMarker? Read(string dir)
		{
			var path = Path.Combine(dir, FileName);
			try
			{
				if (!File.Exists(path)) return null;
				var json = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
				// A file for another product, or one that isn't a JSON object, is treated as
				// absent rather than as an error.
				if (json == null || !json.TryGetValue("product", out var product) || product as string != "evtalix_launcher")
					return null;

				var version = json.TryGetValue("version", out var v) ? v as string ?? "" : "";
				// A value that isn't a plain .exe name, or that is Uninstall.exe, falls back to
				// the default executable.
				var executable = json.TryGetValue("executable", out var e) && e is string exe && IsExeName(exe)
					? exe
					: "evtalix-launcher.exe";
				var entries = json.TryGetValue("entries", out var list) && list is object[] items
					? items.OfType<string>()
					: Enumerable.Empty<string>();
				return new InstallMarker(version, executable, entries);
			}
			catch (Exception ex)
			{
				Log.Warn($"Could not read {path}: {ex.Message}");
				return null;
			}
		}

		public void Write(string dir)
		{
			var data = new Dictionary<string, object>
			{
				["product"] = "evtalix_launcher",
				["version"] = Version,
				["executable"] = Executable,
				["setupVersion"] = BuildInfo.Version,
				["entries"] = Entries.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(),
			};
			var path = Path.Combine(dir, FileName);
			var temp = Path.Combine(dir, TempName);
			// The temp name is written first, without a BOM, so a failed write leaves the existing
			// marker intact.
			File.WriteAllText(temp, new JavaScriptSerializer().Serialize(data), new UTF8Encoding(false));
			FileOps.Retry(() =>
			{
				if (File.Exists(path))
				{
					// Attributes are reset first so that a read-only or hidden marker doesn't
					// block the replace.
					File.SetAttributes(path, FileAttributes.Normal);
					File.Replace(temp, path, null);
				}
				else
				{
					File.Move(temp, path);
				}
			}, $"Writing {path}", 8, 200);
		}

		public static void Delete(string dir)
		{
			// The temp file goes first, so no half-written copy is left once the marker itself is
			// gone.
			FileOps.DeleteFile(Path.Combine(dir, TempName));
			FileOps.DeleteFile(Path.Combine(dir, FileName));
		}

		public static bool IsPlainName(string? name)
			=> !string.IsNullOrWhiteSpace(name) && name != "." && name != ".."
				&& name!.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

		/// <summary>
		/// Uninstall.exe is excluded so it can never be recorded as the launcher executable.
		/// </summary>
		public static bool IsExeName(string? name)
			=> IsPlainName(name) && name!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(name, "Uninstall.exe", StringComparison.OrdinalIgnoreCase);

		public static bool IsMarkerFile(string name)
			=> string.Equals(name, FileName, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(name, TempName, StringComparison.OrdinalIgnoreCase);
	}
}
