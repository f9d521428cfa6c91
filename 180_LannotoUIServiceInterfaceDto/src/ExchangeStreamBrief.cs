/*
 * Describes a backup source to open: paths, a timestamp, an EDB location, an encryption flag with
 * a password, and the host type.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    [DataContract]
    public class ExchangeStreamBrief
    {
        [DataMember]
        public string BackupDrivePath { get; set; }

        [DataMember]
        public string DtRestorePath { get; set; }

        [DataMember]
        public string Timestamp { get; set; }

        [DataMember]
        public string EdbLocation { get; set; }

        [DataMember]
        public bool Encrypted { get; set; }

        /// <summary>
        /// Set independently of Encrypted; nothing in this class ties a password to the flag.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public Lannoto.Contracts.Data.Config.HostType HostType { get; set; }
    }
}
