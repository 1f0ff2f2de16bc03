using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvtaLix.Setup.UI;

namespace EvtaLix.Setup
{
    internal static class Program
    {
        /// <summary>This program's own .exe. Under Mono the process's main module is mono itself, so it comes from the assembly.</summary>
        public static string SelfPath => typeof(Program).Assembly.Location;

        /// <summary>
        /// Setup installs into <c>&lt;LocalApplicationData&gt;\Programs\EvtaLix Launcher</c> unless the user picks
        /// another folder; /backend=&lt;url&gt; replaces the download server baked in. Started as Uninstall.exe it
        /// removes the install it stands in: from a copy in the temp folder (/dir=&lt;install folder&gt;
        /// /wait=&lt;pid of the Uninstall.exe that started it&gt;), so that Uninstall.exe itself can go too.
        /// </summary>
        private static int Main(string[] args)
        {
            Net.ConfigureNetworking();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Log.Info($"EvtaLix Launcher Setup {BuildInfo.Version} started from {SelfPath} (fully elevated: {Elevation.IsFullyElevated}) with '{string.Join(" ", args)}'");

            Func<SetupForm> window;
            if (string.Equals(Path.GetFileName(SelfPath), "Uninstall.exe", StringComparison.OrdinalIgnoreCase))
            {
                var dir = Arg(args, "dir");
                if (dir != null)
                {
                    int.TryParse(Arg(args, "wait"), out var parent);
                    window = () => SetupForm.ForUninstall(dir, Path.Combine(dir, "Uninstall.exe"), parent);
                }
                else
                {
                    dir = Path.GetDirectoryName(SelfPath)!;
                    if (StartTempCopy(dir)) return 0;
                    window = () => SetupForm.ForUninstall(dir, SelfPath, 0);
                }
            }
            else
            {
                var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EvtaLix Launcher");
                var backend = Arg(args, "backend") ?? BuildInfo.Backend;
                window = () => SetupForm.ForInstall(installDir, backend);
            }

            var code = Sta.Run(() =>
            {
                using var form = window();
                Application.Run(form);
                return form.ExitCode;
            });
            Log.Info("Exiting with " + code);
            return code;
        }

        private static string? Arg(string[] args, string name)
            => args.Where(a => a.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(name.Length + 2)).LastOrDefault();

        /// <summary>A running Uninstall.exe can't delete itself, so a copy in the temp folder does the work.</summary>
        private static bool StartTempCopy(string installDir)
        {
            try
            {
                var temp = Path.Combine(Path.GetTempPath(), "LansaLin-" + FileOps.RandomSuffix());
                Directory.CreateDirectory(temp);
                var copy = Path.Combine(temp, "Uninstall.exe");
                File.Copy(SelfPath, copy);
                var args = $"\"/dir={installDir}\" /wait={Process.GetCurrentProcess().Id}";
                // Started outside the install folder, so the copy's working directory doesn't hold it.
                Process.Start(new ProcessStartInfo(copy, args) { UseShellExecute = false, WorkingDirectory = temp })?.Dispose();
                Log.Info($"Started {copy} {args}");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Could not start the uninstaller from the temp folder; uninstalling in place", ex);
                return false;
            }
        }
    }
}
