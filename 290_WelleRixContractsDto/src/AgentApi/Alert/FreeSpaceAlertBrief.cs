/*
 * Summarizes a free-space alert for one agent's backup location: alert state, a percentage,
 * location and host names, backup size, drive space and whether the location is primary.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Alert
{
    [DataContract]
    public class FreeSpaceAlertBrief
    {
        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public AlertState AlertState { get; set; }

        [DataMember]
        public long Percentage { get; set; }

        [DataMember]
        public string LocationName { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string AgentFriendlyName { get; set; }

        [DataMember]
        public long TotalBackupSize { get; set; }

        /// <summary>
        /// Drive figures are nullable so an unknown size stays null instead of reading as zero.
        /// </summary>
        [DataMember]
        public long? FreeDriveSpace { get; set; }

        [DataMember]
        public long? TotalDriveSpace { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }
    }
}
