using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace EvtaLix.Setup
{
    // Finding "the launcher that lives in our install dir" needs the process's image path,
    // which Process.MainModule can't give for a process that we don't have open rights over.
    // Two native reads instead.
    static class LauncherProcesses
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000u;   // least privilege; reading the path needs nothing more

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns null when the process can't be opened (exited, or access denied) or when its
        /// path can't be read.
        /// </summary>
        public static string ImagePath(int pid)
        {
            var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero) return null;   // exited, or we can't see it
            try
            {
                // The buffer holds 1024 characters. size goes in as the capacity and comes back as
                // the length written, so a longer path makes the call fail and gives null.
                var buffer = new StringBuilder(1024);
                var size = buffer.Capacity;
                // Flags 0 asks for the Win32 form of the path, not the native device form.
                return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
            }
            finally { CloseHandle(handle); }
        }

        // anyLocation: a launcher with the right name counts wherever it runs from; otherwise
        // only one running out of the install dir does.
        public static List<(Process Proc, string Exe)> Find(string installDir, string exeName, bool anyLocation)
        {
            var hits = new List<(Process, string)>();
            int self = Process.GetCurrentProcess().Id;
            // GetProcessesByName wants the name without extension: "evtalix-launcher.exe" becomes
            // "evtalix-launcher".
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
            {
                // Setup never counts or closes its own process.
                if (p.Id == self) { p.Dispose(); continue; }

                string exe = ImagePath(p.Id);
                bool ours = exe != null &&
                    string.Equals(Path.GetFileName(exe), exeName, StringComparison.OrdinalIgnoreCase) &&
                    (anyLocation || PathUtil.IsInside(exe, installDir));

                // Matched Process objects go to the caller undisposed; every other one is disposed
                // here.
                if (ours) hits.Add((p, exe));
                else
                {
                    // Equal names and an unreadable path are not enough: a protected or already
                    // exited process must not count as "ours".
                    if (exe == null) Log.Warn(string.Format("Skipping process {0} ({1}): its path can't be read, so it can't be verified.", p.Id, p.ProcessName));
                    p.Dispose();
                }
            }
            return hits;
        }

        /// <summary>
        /// Returns true only when every listed process has exited. A cancellation surfaces as
        /// OperationCanceledException from the waits.
        /// </summary>
        public static bool CloseAll(IList<(Process Proc, string Exe)> procs, CancellationToken ct)
        {
            var closeable = false;
            foreach (var (proc, exe) in procs)
            {
                try
                {
                    // "Already exited", or a process that never got a window, counts as not closeable
                    if (!proc.HasExited && proc.CloseMainWindow()) closeable = true;
                    Log.Info(string.Format("Asked launcher process {0} ({1}) to close.", proc.Id, exe));
                }
                catch (Exception ex) { Log.Warn("CloseMainWindow(" + proc.Id + ") failed: " + ex.Message); }
            }

            // Waits 8 s when at least one window accepted the close request, otherwise 1.5 s
            // before killing.
            WaitAll(procs, closeable ? 8000 : 1500, ct);

            foreach (var (proc, exe) in procs)
            {
                try
                {
                    if (!proc.HasExited) { Log.Info(string.Format("Ending launcher process {0}.", proc.Id)); proc.Kill(); }
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                { Log.Warn(string.Format("Could not end process {0}: {1}", proc.Id, ex.Message)); }
            }

            WaitAll(procs, 5000, ct);

            bool gone = procs.All(t => HasExited(t.Proc));
            if (gone) Thread.Sleep(600);   // let Windows release the image and its loaded DLLs
            return gone;
        }

        static void WaitAll(IList<(Process Proc, string Exe)> procs, int timeoutMs, CancellationToken ct)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 200 ms, so the wait can overrun the timeout by up to one sleep. It
            // returns early once all have exited.
            while (clock.ElapsedMilliseconds < timeoutMs && !procs.All(t => HasExited(t.Proc)))
            {
                ct.ThrowIfCancellationRequested();
                Thread.Sleep(200);
            }
        }

        static bool HasExited(Process p)
        {
            try { return p.HasExited; }
            catch { return true; }   // if we can't ask, treat it as gone rather than hanging
        }
    }
}
