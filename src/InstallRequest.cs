using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvtaLix.Setup
{
    internal sealed class InstallRequest
    {
        public InstallRequest(string installDir, Uri backend) { InstallDir = installDir; Backend = backend; }
        public string InstallDir { get; }
        public Uri Backend { get; }
        public bool Shortcuts { get; set; } = true;
        public bool DesktopShortcut { get; set; }
        public bool Register { get; set; } = true;
        /// <summary>Also closes a launcher of the same name that runs from another folder.</summary>
        public bool CloseLauncherAnywhere { get; set; }
    }

    internal sealed class InstallResult
    {
        public InstallResult(string version, string installDir, string exePath)
        {
            Version = version;
            InstallDir = installDir;
            ExePath = exePath;
        }
        public string Version { get; }
        public string InstallDir { get; }
        public string ExePath { get; }
        public List<string> Warnings { get; } = new();
    }

    internal enum Step { Checking, Downloading, Unpacking, Closing, Finishing, Done }

    internal sealed class InstallProgress
    {
        public InstallProgress(Step step, string text, double? fraction = null, string? detail = null, bool indeterminate = false)
        {
            Step = step;
            Text = text;
            Fraction = fraction;
            Detail = detail;
            Indeterminate = indeterminate;
        }
        public Step Step { get; }
        public string Text { get; }
        /// <summary>0 to 1, or null when the share done isn't known.</summary>
        public double? Fraction { get; }
        public string? Detail { get; }
        public bool Indeterminate { get; }
    }

    /// <summary>Asked with the paths of the running launchers before they are closed; false cancels the run.</summary>
    internal delegate Task<bool> ConfirmClose(IReadOnlyList<string> paths, CancellationToken ct);
}
