/*
 * Reports the outcome of the connection, validity and free-space checks on a backup location, with
 * each success flag paired with a reason string.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    public class BackupLocationStatusBrief
    {
        [DataMember]
        public bool ConnectionSuccess { get; set; }

        [DataMember]
        public string ConnectionFailedReason { get; set; }

        [DataMember]
        public bool ValiditySuccess { get; set; }

        [DataMember]
        public string ValidityFailedReason { get; set; }

        [DataMember]
        public bool FreeSpaceCheckSuccess { get; set; }

        [DataMember]
        public string FreeSpaceCheckFailedReason { get; set; }

        /// <summary>
        /// Nullable, so an unknown size stays null and is distinct from a location reporting zero
        /// bytes.
        /// </summary>
        [DataMember]
        public long? TotalSpace { get; set; }

        [DataMember]
        public long? FreeSpace { get; set; }
    }
}
