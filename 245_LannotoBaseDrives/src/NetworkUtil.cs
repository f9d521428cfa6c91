using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Lannoto.Base.Errors;

namespace Lannoto.Base.Drives
{
	/// <summary>
	/// Sizes of a network share read through its UNC path. The share must already be reachable,
	/// connected with credentials where it needs them. A failure is thrown with the Win32 error
	/// first, as FreeSpace does.
	/// </summary>
	public static class NetworkUtil
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

		/// <summary>
		/// totalSpace is the size of the share; freeSpace the bytes available to the calling user.
		/// </summary>
		public static void GetUncDriveSizes(string uncPath, out long totalSpace, out long freeSpace)
		{
			// A UNC name passed to GetDiskFreeSpaceEx must end with a backslash.
			var directoryName = uncPath.EndsWith("\\") ? uncPath : uncPath + "\\";

			if (!GetDiskFreeSpaceEx(directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out _))
			{
				throw new Exception(Win32Error.NormalizeException(new Win32Exception(Marshal.GetLastWin32Error())));
			}

			totalSpace = (long)totalNumberOfBytes;
			freeSpace = (long)freeBytesAvailable;
		}
	}
}
