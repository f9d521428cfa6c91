/*
 * Serializable description of a drive; because of [DataContract], a data-contract serializer reads
 * and writes only the [DataMember] properties below.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data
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
