namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// There is no DataContract attribute, so the serializer treats this type as a plain class and
    /// the DataMember attributes here are not what it goes by. Add the attribute only together with
    /// the types it crosses the wire with.
    /// </summary>
    public class BackupLocationPoolBrief
    {
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Displayed label
        /// </summary>
        [DataMember]
        public string PoolLabel { get; set; }

        /// <summary>
        /// Computed
        /// </summary>
        [DataMember]
        public string ComputedPoolLabel { get; set; }

        [DataMember]
        public int PriorityType { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public int SubscriberCount { get; set; }

        /// <summary>
        /// Holds all BackupLocations
        /// </summary>
        [DataMember]
        public List<BackupLocationBrief> BackupLocations { get; set; }

        /// <summary>
        /// Holds all VirtualMachines subscribed to a BackupLocationPool
        /// </summary>
        [DataMember]
        public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }

        /// <summary>
        /// Indicates the deletion flag in the UI
        /// </summary>
        [DataMember]
        public bool MarkedForDeletion { get; set; }

        /// <summary>
        /// Indicates the edit flag in the UI
        /// </summary>
        [DataMember]
        public bool MarkedForEdit { get; set; }

        /// <summary>
        /// Indicates a filtration in the UI
        /// </summary>
        [DataMember]
        public bool FilteredOut { get; set; }

        /// <summary>
        /// Both lists start out empty and non-null for instances created locally.
        /// </summary>
        public BackupLocationPoolBrief()
        {
            this.BackupLocations = new List<BackupLocationBrief>();
            this.VirtualMachines = new List<SummaryVirtualMachineBrief>();
        }
    }
}
