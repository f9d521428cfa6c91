/*
 * Describes a volume's name, file system, drive type, sizes, letter and block size, and extends
 * that into a restorable disk with an ID and an original size.
 */
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using static Lannoto.WindowsAgent.Contracts.Data.Hardware.FileSystem;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class VolumeDetailsBrief
	{
		public string VolumeName { get; set; }

		public FileSystemType FileSystemType { get; set; }

		/// <summary>
		/// Fully qualified because the enclosing Contracts.Data namespace also declares a
		/// DriveTypes enum, which name lookup would otherwise find first.
		/// </summary>
		public Lannoto.WindowsAgent.Contracts.Data.Hardware.DriveTypes DriveType { get; set; }

		public long ActualVolumeCapacity { get; set; }

		public string DriveLetter { get; set; }

		public long FreeSpace { get; set; }

		public int BlockSize { get; set; }

		public bool IsSystemVolume { get; set; }
	}

	public class RestorableDiskResultBrief : VolumeDetailsBrief
	{
		/// <summary>
		/// Id and OriginalSize are public fields, not properties like the inherited members.
		/// </summary>
		public string Id;
		public long OriginalSize;
	}
}
