using System;
using System.IO;

namespace EvtaLix.Setup
{
    internal static class Product
    {
        /// <summary>The launcher's own data folder: the user's games and settings.</summary>
        public static string UserDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvtaLix Launcher");
    }
}
