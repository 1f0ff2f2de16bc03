/*
 * Carries the options and outcome of an uninstall: which folder and what to remove, then the
 * problems and leftovers it reports.
 */
using System.Collections.Generic;

namespace EvtaLix.Setup
{
    internal sealed class UninstallRequest
    {
        public UninstallRequest(string installDir) { InstallDir = installDir; }
        public string InstallDir { get; }
        /// <summary>
        /// Shortcut and registration removal are on by default; user data stays unless requested.
        /// </summary>
        public bool Shortcuts { get; set; } = true;
        public bool Register { get; set; } = true;
        public bool DeleteUserData { get; set; }
        public string? InUseFile { get; set; }
    }

    internal sealed class UninstallResult
    {
        /// <summary>
        /// Success depends only on Problems being empty; Failed is set separately.
        /// </summary>
        public bool Success => Problems.Count == 0;
        public bool Failed { get; set; }
        public List<string> Problems { get; } = new();
        public List<string> LeftBehind { get; } = new();
        internal string? DeferredDir { get; set; }
        internal string? DeferredFile { get; set; }
    }
}
