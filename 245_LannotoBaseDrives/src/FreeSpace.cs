using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Lannoto.Base.Errors;

namespace Lannoto.Base.Drives
{
	/// <summary>
	/// Free space of the volume or share that holds a path. A failure is thrown with the Win32
	/// error first ("[WindowsError 21] ..."), so callers can pick out, for example, a device that
	/// is not ready.
	/// </summary>
	public static class FreeSpace
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

		/// <summary>
		/// The bytes available to the calling user.
		/// </summary>
		public static ulong GetFreeSpace(string path)
		{
			GetSizes(path, out ulong freeBytesAvailable, out _);
			return freeBytesAvailable;
		}

		/// <summary>
		/// The bytes available to the calling user; totalNumberOfBytes gets the size of the volume
		/// or share.
		/// </summary>
		public static ulong GetFreeSpace(string path, ref ulong totalNumberOfBytes)
		{
			GetSizes(path, out ulong freeBytesAvailable, out totalNumberOfBytes);
			return freeBytesAvailable;
		}

		/// <summary>
		/// The bytes available to the calling user and the size of the volume or share.
		/// </summary>
		internal static void GetSizes(string path, out ulong freeBytesAvailable, out ulong totalNumberOfBytes)
		{
			if (!GetDiskFreeSpaceEx(path, out freeBytesAvailable, out totalNumberOfBytes, out _))
			{
				throw new Exception(Win32Error.NormalizeException(new Win32Exception(Marshal.GetLastWin32Error())));
			}
		}
	}
}
