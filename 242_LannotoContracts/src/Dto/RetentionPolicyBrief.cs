/*
 * Carries a summary of one retention policy across a data-contract boundary, including its
 * settings, flags, backup location details and the virtual machines it lists, with no logic of its
 * own.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Only members marked with DataMember are written by DataContractSerializer, so a new property
    /// without that attribute will not be sent.
    /// </summary>
    [DataContract]
    public class RetentionPolicyBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public int RetentionDays { get; set; }

        [DataMember]
        public string RetentionLabel { get; set; }

        [DataMember]
        public string RetentionDuration { get; set; }

        [DataMember]
        public string RetentionExtension { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public bool FilteredOut { get; set; }

        [DataMember]
        public bool MarkedForUnassignment { get; set; }

        [DataMember]
        public bool MarkedForEdit { get; set; }

        [DataMember]
        public int GfsArchivalPolicy { get; set; }

        [DataMember]
        public int GfsArchiveWeekly { get; set; }

        [DataMember]
        public int GfsArchiveMonthly { get; set; }

        [DataMember]
        public int GfsArchiveYearly { get; set; }

        [DataMember]
        public bool CanDelete { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public bool IsImmutable { get; set; }

        [DataMember]
        public string BackupLocationVolumeName { get; set; }

        [DataMember]
        public string BackupLocationTypeLabel { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }

        /// <summary>
        /// A public field rather than a property; the initializer gives an empty list on
        /// construction, but DataContractSerializer skips initializers when deserializing, so this
        /// can be null if incoming data omits it.
        /// </summary>
        [DataMember]
        public List<SummaryVirtualMachineBrief> VirtualMachines = new List<SummaryVirtualMachineBrief>();
    }
}
