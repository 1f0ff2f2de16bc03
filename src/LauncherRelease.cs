/*
 * Holds one launcher release: its version, download address, executable name and optional size,
 * all fixed at construction.
 */
using System;

namespace EvtaLix.Setup
{
	internal sealed class LauncherRelease
	{
		public LauncherRelease(string version, Uri url, string executable, long? size)
		{
			Version = version;
			Url = url;
			Executable = executable;
			Size = size;
		}

		public string Version { get; }
		public Uri Url { get; }
		public string Executable { get; }
		public long? Size { get; }
	}
}
