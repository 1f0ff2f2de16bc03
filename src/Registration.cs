using System;
using System.IO;
using Microsoft.Win32;

namespace EvtaLix.Setup
{
    /// <summary>The current user's Apps &amp; features entry for the launcher, and the launcher's startup entries.</summary>
    internal static class Registration
    {
        private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EvtaLixLauncher";
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        public static void Write(string installDir, string version, string executable, Uri backend)
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "EvtaLix Launcher");
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "EvtaLix");
            key.SetValue("InstallLocation", installDir);
            // BuildLayout.InstalledExecutable strips the icon index again.
            key.SetValue("DisplayIcon", Path.Combine(installDir, executable) + ",0");
            key.SetValue("UninstallString", "\"" + Path.Combine(installDir, "Uninstall.exe") + "\"");
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, FileOps.DirectorySize(installDir) / 1024), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            key.SetValue("Backend", backend.ToString());
            Log.Info("Registered " + installDir + " in Apps & features");
        }

        public static string? ReadInstallLocation()
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            var location = key?.GetValue("InstallLocation") as string;
            return string.IsNullOrWhiteSpace(location) ? null : location;
        }

        /// <summary>Deletes the entry only when it is this folder's; another install's entry stays.</summary>
        public static void RemoveUninstallKeyFor(string dir)
        {
            var location = ReadInstallLocation();
            if (location == null || !PathUtil.Same(location, dir)) return;
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Log.Info("Removed the Apps & features entry for " + dir);
        }

        /// <summary>Removes the startup entries that start <paramref name="exeName"/> in <paramref name="dir"/>.</summary>
        public static void RemoveRunEntries(string dir, string exeName)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key == null) return;
            var exe = Path.Combine(dir, exeName);
            foreach (var name in key.GetValueNames())
            {
                if (key.GetValue(name) is not string command || !PathUtil.Same(CommandPath(command), exe)) continue;
                key.DeleteValue(name, false);
                Log.Info("Removed the startup entry " + name + ": " + command);
            }
        }

        /// <summary>The program a command line starts: the quoted part, or everything up to ".exe".</summary>
        private static string CommandPath(string command)
        {
            var c = command.Trim();
            if (c.StartsWith("\"", StringComparison.Ordinal))
            {
                var end = c.IndexOf('"', 1);
                return end < 0 ? c.Substring(1) : c.Substring(1, end - 1);
            }
            var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe < 0 ? c : c.Substring(0, exe + 4);
        }
    }
}
