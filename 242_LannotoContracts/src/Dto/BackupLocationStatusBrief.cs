/*
 * Reports the result of checking one backup location: connection and free-space outcomes with
 * reasons, space totals, host identity and type codes, replication support, and an endpoint.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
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
        /// The space figures are nullable here, unlike the long values in BackupLocationBrief, so a
        /// failed or skipped check can leave them absent instead of zero.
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
        /// <summary>
        /// The host and operating system types are raw ints here, while ActiveInstantBootBrief uses
        /// the HostType enum.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }
        [DataMember]
        public int HostOperatingSystemType { get; set; }
        [DataMember]
        public bool ReplicationSupported { get; set; }
        [DataMember]
        public bool ReplicationDataConnectionEstablished { get; set; }
        [DataMember]
        public string EndpointUrl { get; set; }
    }
}
