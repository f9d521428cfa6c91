using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    /// <summary>
    /// Backup location of a physical server; the password arrives encrypted.
    /// </summary>
    [DataContract]
    public class PhysicalServerBackupLocation
    {
        [DataMember]
        public BackupLocationType BackupLocationType { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string VolumeId { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public int ControlPort { get; set; }

        [DataMember]
        public int TransmitPort { get; set; }
    }
}
