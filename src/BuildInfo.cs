using System.Linq;
using System.Reflection;

namespace EvtaLix.Setup
{
    /// <summary>What the build stamped into this program: its version, and the download server (the Backend build property).</summary>
    internal static class BuildInfo
    {
        public static string Version { get; } = typeof(BuildInfo).Assembly.GetName().Version.ToString(3);

        /// <summary>Empty unless the build set one.</summary>
        public static string Backend { get; } = typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "Backend")?.Value ?? "";
    }
}
