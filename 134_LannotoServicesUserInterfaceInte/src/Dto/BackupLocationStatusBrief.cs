/*
 * Carries the results of checking a backup location as a data contract. It reports whether the
 * connection and free-space checks succeeded, each with a text reason field, along with the space
 * totals, host identity, the immutable-support flag and replication flags. Every property is
 * marked DataMember, so DataContractSerializer writes each one.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class BackupLocationStatusBrief
    {
        [DataMember]
        public bool ConnectionSuccess { get; set; }

        [DataMember]
        public string ConnectionFailedReason { get; set; }

        [DataMember]
        public string KbArticleUrl { get; set; }

        [DataMember]
        public bool ImmutableNotSupported { get; set; }

        [DataMember]
        public bool FreeSpaceCheckSuccess { get; set; }

        [DataMember]
        public string FreeSpaceCheckFailedReason { get; set; }

        /// <summary>
        /// Nullable, so either space figure can be sent as null, which stays distinct from a real
        /// zero.
        /// </summary>
        [DataMember]
        public long? TotalSpace { get; set; }

        [DataMember]
        public long? FreeSpace { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public int HostOperatingSystemType { get; set; }

        [DataMember]
        public bool ReplicationSupported { get; set; }

        [DataMember]
        public bool ReplicationDataConnectionEstablished { get; set; }
    }
}
