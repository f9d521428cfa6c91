/*
 * Groups backup locations and subscribed virtual machine summaries under one pool, with its label,
 * priority, primary, default and deletion or edit flags. The constructor creates both lists empty.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    public class BackupLocationPoolBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string PoolLabel { get; set; }

        [DataMember]
        public int PriorityType { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public bool IsCMCManaged { get; set; }

        [DataMember]
        public string OffsiteServerId { get; set; }

        [DataMember]
        public int SubscriberCount { get; set; }

        [DataMember]
        public List<BackupLocationBrief> BackupLocations { get; set; }

        [DataMember]
        public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }

        [DataMember]
        public bool MarkedForDeletion { get; set; }

        [DataMember]
        public bool MarkedForEdit { get; set; }

        [DataMember]
        public bool FilteredOut { get; set; }

        /// <summary>
        /// Nullable, so a pool can have no backup priority at all, as opposed to a priority of
        /// zero.
        /// </summary>
        [DataMember]
        public int? BackupPriority { get; set; }

        /// <summary>
        /// Both lists start empty, so code building a pool can add entries at once. Lists replaced
        /// with null by later assignment are not guarded against.
        /// </summary>
        public BackupLocationPoolBrief()
        {
            this.BackupLocations = new List<BackupLocationBrief>();
            this.VirtualMachines = new List<SummaryVirtualMachineBrief>();
        }

    }
}
