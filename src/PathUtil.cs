using System;
using System.IO;
using System.Linq;

namespace EvtaLix.Setup
{
    internal static class PathUtil
    {
        private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        /// <summary>
        /// A full path without a trailing separator (a root keeps its own). A relative path is only
        /// trimmed, so WhyNotAnInstallDir can still refuse it.
        /// </summary>
        public static string Normalize(string? path)
        {
            var p = (path ?? "").Trim();
            if (!Path.IsPathRooted(p)) return p;
            p = Path.GetFullPath(p);
            var trimmed = p.TrimEnd(Separators);
            return trimmed.Length < Path.GetPathRoot(p).Length ? p : trimmed;
        }

        public static bool Same(string? a, string? b)
            => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>True when <paramref name="path"/> lies below <paramref name="dir"/> (not the folder itself).</summary>
        public static bool IsInside(string? path, string? dir)
        {
            var d = Normalize(dir);
            if (d.Length == 0) return false;
            if (!d.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) d += Path.DirectorySeparatorChar;
            return Normalize(path).StartsWith(d, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A setup marker, the executable, or an Uninstall.exe from EvtaLix.</summary>
        public static bool LooksLikeInstall(string dir, string? exeName)
            => InstallMarker.Read(dir) != null
               || File.Exists(Path.Combine(dir, exeName ?? "evtalix-launcher.exe"))
               || BuildLayout.IsOurUninstaller(Path.Combine(dir, "Uninstall.exe"));

        /// <summary>
        /// Null when setup may use <paramref name="dir"/>, else a sentence for the user. <paramref name="strict"/>
        /// adds what only matters to a folder about to be written.
        /// </summary>
        public static string? WhyNotAnInstallDir(string dir, bool strict = false)
        {
            var root = Path.IsPathRooted(dir ?? "") ? Path.GetPathRoot(dir) : "";
            // "C:folder" is rooted but still relative to the drive's current folder.
            if (root.Length == 0 || root.EndsWith(":", StringComparison.Ordinal))
                return "Pick a full folder path, starting with the drive.";
            var full = Normalize(dir);
            if (Same(full, root))
                return "Setup can't use the top of a drive. Pick a folder inside it.";

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var reserved = new[]
                {
                    Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.DesktopDirectory,
                    Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.Programs, Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                }
                .Select(Environment.GetFolderPath)
                .Append(local.Length > 0 ? Path.Combine(local, "Programs") : "")
                .Append(Path.GetTempPath());
            if (reserved.Any(r => r.Length > 0 && Same(full, r)))
                return "That folder is used by Windows or holds your own files. Pick a new folder for EvtaLix Launcher, such as one inside it.";

            if (!strict) return null;
            if (File.Exists(full))
                return "There is a file with that name where the folder should go. Pick another folder.";
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (windows.Length > 0 && IsInside(full, windows))
                return "Setup can't install into the Windows folder. Pick a folder in your user profile.";
            return null;
        }
    }
}
