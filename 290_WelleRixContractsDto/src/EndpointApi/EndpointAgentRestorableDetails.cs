/*
 * Lists one endpoint agent whose backups can be restored, joining agent, time zone, backup
 * location and status data in a single serialized contract.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    /// <summary>
    /// An endpoint agent whose backups can be restored, with its latest backup time.
    /// </summary>
    [DataContract]
    public class EndpointAgentRestorableDetails
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

        [DataMember]
        public short TimezoneOffset { get; set; }

        /// <summary>
        /// Nullable, so an agent with no recorded backup time can be sent; readers must handle
        /// null.
        /// </summary>
        [DataMember]
        public DateTime? LatestBackupTime { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string BackupLocationDescription { get; set; }

        [DataMember]
        public string GroupLabelDescription { get; set; }

        [DataMember]
        public EndpointAgentConnectionStatus ConnectionStatus { get; set; }

        /// <summary>
        /// Defaults to false when unset or absent from the message.
        /// </summary>
        [DataMember]
        public bool Disabled { get; set; }
    }
}
