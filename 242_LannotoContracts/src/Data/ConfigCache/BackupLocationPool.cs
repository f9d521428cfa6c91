/*
 * Groups backup locations under one pool ID, label and priority scheme, with flags for primary,
 * default and CMC-managed pools and an optional offsite server ID.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class BackupLocationPool
    {
        [DataMember]
        public string BackupLocationPoolId { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public BackupLocationPoolPriorityType PriorityType { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public bool IsCMCManaged { get; set; }

        [DataMember]
        public string OffsiteServerId { get; set; }

        [DataMember]
        public List<BackupLocation> BackupLocation { get; set; }

        /// <summary>
        /// Nullable, so null means no pool priority is stored.
        /// </summary>
        [DataMember]
        public int? BackupPriority { get; set; }

        [DataMember]
        public bool CdpEnabledInPast { get; set; }

        public BackupLocationPool()
        {
            // Starts the BackupLocation list empty, so a new pool can take entries without a null
            // check.
            BackupLocation = new List<BackupLocation>();
        }
    }
}
