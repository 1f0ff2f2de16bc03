using System;
using System.Globalization;
using System.IO;

namespace EvtaLix.Setup
{
    /// <summary>Timestamped lines appended to one log file in the temp folder; the error page links to it.</summary>
    internal static class Log
    {
        private static readonly object Gate = new object();

        public static string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EvtaLix Launcher Setup.log");

        public static void Info(string message) => Write("INFO ", message);

        public static void Warn(string message) => Write("WARN ", message);

        public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

        private static void Write(string level, string message)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message + Environment.NewLine;
            lock (Gate)
            {
                // Logging never fails setup: a log that can't be written is simply skipped.
                try { File.AppendAllText(Path, line); }
                catch (Exception) { }
            }
        }
    }
}
