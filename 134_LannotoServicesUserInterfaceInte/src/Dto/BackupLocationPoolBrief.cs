/*
 * Groups backup locations and the virtual machines assigned to them into one pool entry, with
 * priority, primary and default settings, and the flags MarkedForDeletion, MarkedForEdit and
 * FilteredOut.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    /// <summary>
    /// Unlike the other records it has no DataContract attribute. In that case
    /// DataContractSerializer serializes every public read/write property and ignores the
    /// DataMember marks.
    /// </summary>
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

        [DataMember]
        public int? BackupPriority { get; set; }
    }
}
