namespace Lannoto.Base.Drives
{
	/// <summary>
	/// Sizes of a network share read through its UNC path. The share must already be reachable,
	/// connected with credentials where it needs them. A failure is thrown with the Win32 error
	/// first, as FreeSpace does.
	/// </summary>
	public static class NetworkUtil
	{
		/// <summary>
		/// totalSpace is the size of the share; freeSpace the bytes available to the calling user.
		/// </summary>
		public static void GetUncDriveSizes(string uncPath, out long totalSpace, out long freeSpace)
		{
			// A UNC name passed to GetDiskFreeSpaceEx must end with a backslash.
			var directoryName = uncPath.EndsWith("\\") ? uncPath : uncPath + "\\";

			FreeSpace.GetSizes(directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes);

			totalSpace = (long)totalNumberOfBytes;
			freeSpace = (long)freeBytesAvailable;
		}
	}
}
