using System.Globalization;

namespace EvtaLix.Setup
{
    internal static class Fmt
    {
        /// <summary>Megabytes (1,000,000 bytes) with one decimal: 5,000,000 gives "5.0".</summary>
        public static string MB(long bytes) => (bytes / 1000000.0).ToString("0.0", CultureInfo.CurrentCulture);
    }
}
