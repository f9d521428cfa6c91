/*
 * Data-contract record of one drive, all serialized: device id, free space, file system,
 * description, volume name and serial number.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	[DataContract]
	public class DriveInfo
	{
		[DataMember]
		public string DeviceId { get; set; }

		[DataMember]
		public long FreeSpace { get; set; }

		[DataMember]
		public string FileSystem { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public string VolumeName { get; set; }

		[DataMember]
		public string VolumeSerialNumber { get; set; }
	}
}
