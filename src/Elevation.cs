/*
 * Reports whether the current process holds a fully elevated token by asking Windows for the
 * token's elevation type once and caching the answer in IsFullyElevated; any failure is logged and
 * counted as not elevated.
 */
using System;
using System.Runtime.InteropServices;

namespace EvtaLix.Setup
{
	/// <summary>Whether this process is running fully elevated.</summary>
	internal static class Elevation
	{
		private const uint TOKEN_QUERY = 8u;
		private const int TokenElevationType = 18;
		private const int TokenElevationTypeFull = 2;

		[DllImport("kernel32.dll")]
		private static extern nint GetCurrentProcess();
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool OpenProcessToken(nint process, uint access, out nint token);
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returned);
		[DllImport("kernel32.dll")]
		private static extern bool CloseHandle(nint handle);

		/// <summary>
		/// Evaluated once, when the class is first used, and fixed for the rest of the process.
		/// </summary>
		public static bool IsFullyElevated { get; } = Query();

		private static bool Query()
		{
			try
			{
				if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, out var token)) return false;
				try
				{
					// A default or limited token gives a type other than full, so only a token
					// with its full administrator rights counts.
					return GetTokenInformation(token, TokenElevationType, out var type, sizeof(int), out _)
						&& type == TokenElevationTypeFull;
				}
				finally
				{
					CloseHandle(token);
				}
			}
			catch (Exception ex)
			{
				Log.Warn($"Could not check for elevation: {ex.Message}");
				return false;
			}
		}
	}
}
