using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.DriveManagement
{
    /// <summary>
    /// A drive of the machine, as listed for choosing a backup location.
    /// </summary>
    [DataContract]
    public class LannotoDriveInfo
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string VolumeName { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string VolumeSerialNumber { get; set; }

        [DataMember]
        public FileSystemType FileSystemType { get; set; }
    }
}
