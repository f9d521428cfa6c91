/*
 * Describes one drive: its device and volume identity, file system, description and free space.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class DriveInfoBrief
	{
		public string DeviceId { get; set; }

		public long FreeSpace { get; set; }

		public string FileSystem { get; set; }

		public string Description { get; set; }

		public string VolumeName { get; set; }

		public string VolumeSerialNumber { get; set; }
	}
}
