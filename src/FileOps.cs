using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EvtaLix.Setup
{
    static class FileOps
    {
        // Used to remove the Zone.Identifier alternate data stream of a file.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeleteFileW(string path);

        /// <summary>
        /// Eight hex digits taken from a GUID's 32-digit "N" form, such as "3f2a9c1e". There are no
        /// hyphens, so it fits in a file name.
        /// </summary>
        public static string RandomSuffix()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // Anti-malware scanners and Search Indexer open files with no FILE_SHARE_DELETE for a moment;
        // a brief retry clears nearly all of it. A real lock (the launcher still running) never clears
        // and is reported to the caller instead.
        public static void Retry(Action action, string what, int attempts = 8, int delayMs = 200)
        {
            // Only IOException and UnauthorizedAccessException are retried, and the filter lets
            // the last attempt's exception escape. With the defaults the waits are 200, 400 … 1400
            // ms, 5.6 s in all before the eighth try.
            for (var attempt = 1; ; attempt++)
            {
                try { action(); return; }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < attempts)
                {
                    Log.Warn(string.Format("{0} failed (attempt {1}/{2}): {3}", what, attempt, attempts, ex.Message));
                    System.Threading.Thread.Sleep(delayMs * attempt);
                }
            }
        }

        public static void DeleteFile(string path)
        {
            Retry(() =>
            {
                // This is checked inside the retried action, so a file that disappears between
                // attempts ends the retry instead of failing it.
                if (!File.Exists(path)) return;
                var attrs = File.GetAttributes(path);
                // File.Delete refuses a read-only file, so that bit is cleared first.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                File.Delete(path);
            }, "Deleting " + path);
        }

        // A reparse point is unlinked rather than recursed into, so a junction planted in the
        // tree can't walk the delete into someone else's tree.
        public static void DeleteTree(string path)
        {
            if (File.Exists(path)) { DeleteFile(path); return; }   // also covers a symlink child

            var root = new DirectoryInfo(path);
            if (!root.Exists) return;
            if ((root.Attributes & FileAttributes.ReparsePoint) == 0) DeleteContents(root);

            Retry(() =>
            {
                // DirectoryInfo caches its state. Refreshing lets a later attempt see that the
                // directory is already gone.
                root.Refresh();
                if (!root.Exists) return;
                // Resetting to plain Directory drops attributes such as read-only. The
                // non-recursive Delete fails on a folder that still has entries rather than
                // emptying it.
                root.Attributes = FileAttributes.Directory;
                root.Delete(false);
            }, "Removing " + path);
        }

        public static void DeleteContents(DirectoryInfo dir)
        {
            foreach (FileSystemInfo child in dir.GetFileSystemInfos())
            {
                var sub = child as DirectoryInfo;
                if (sub != null)
                {
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) DeleteContents(sub);
                    Retry(() =>
                    {
                        sub.Refresh();
                        if (!sub.Exists) return;
                        sub.Attributes = FileAttributes.Directory;
                        sub.Delete(false);
                    }, "Removing " + sub.FullName);
                }
                else DeleteFile(child.FullName);
            }
        }

        /// <summary>Best-effort removal; false means the tree is still there to look at.</summary>
        public static bool TryDeleteTree(string path)
        {
            try { DeleteTree(path); return true; }
            catch (Exception ex)
            {
                Log.Warn("Could not remove " + path + ": " + ex.Message);
                return false;
            }
        }

        // lastFile (a FILE NAME, not a path) is copied only after every subfolder and every other
        // file in the top folder, so a crash mid-copy never leaves it beside a partial install.
        public static void CopyTree(string src, string dst, string lastFile = null)
        {
            // CreateDirectory does nothing when dst already exists. Files already there are
            // overwritten, not cleared first.
            Directory.CreateDirectory(dst);
            foreach (var dir in Directory.GetDirectories(src))
                CopyTree(dir, Path.Combine(dst, Path.GetFileName(dir)), null);

            string deferred = null;
            foreach (var file in Directory.GetFiles(src))
            {
                var name = Path.GetFileName(file);
                if (lastFile != null && string.Equals(name, lastFile, StringComparison.OrdinalIgnoreCase))
                { deferred = file; continue; }   // copied last, below

                var target = Path.Combine(dst, name);
                Retry(() => File.Copy(file, target, true), "Copying " + name);
            }

            if (deferred != null)
            {
                var target = Path.Combine(dst, Path.GetFileName(deferred));
                Retry(() => File.Copy(deferred, target, true), "Copying " + Path.GetFileName(deferred));
            }
        }

        public static long DirectorySize(string dir)
        {
            // Any failure, including one unreadable subfolder or a missing directory, gives 0 for
            // the whole tree.
            try { return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
            catch (Exception ex) { Log.Warn("Could not measure " + dir + ": " + ex.Message); return 0; }
        }

        // Clears the mark Windows puts on a downloaded file, so it doesn't trip SmartScreen.
        public static void RemoveMarkOfTheWeb(string path)
        {
            // The return value is ignored: a file without that stream simply makes the call return
            // false.
            try { DeleteFileW(path + ":Zone.Identifier"); }
            catch { }
        }
    }
}
