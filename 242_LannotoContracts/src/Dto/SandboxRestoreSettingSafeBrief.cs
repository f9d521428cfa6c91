/*
 * Reduced counterpart of SandboxRestoreSettingBrief with the same schedule, configured target host
 * and UI flag members. It has no Preview list. Of the unconfigured-host members it keeps only the
 * ports and the SSO address, dropping address, label, auth token, name, credentials id, domain,
 * username and password. Its VM list uses SummaryVirtualMachineBaseBrief, and it adds a
 * SortStartTime that is not serialized.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class SandboxRestoreSettingSafeBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string BackupScheduleId { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string PrimaryLabel { get; set; }

        [DataMember]
        public string SecondaryLabel { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        [DataMember]
        public List<string> PrimaryDays { get; set; }

        [DataMember]
        public List<string> SecondaryDays { get; set; }

        [DataMember]
        public string StartTime { get; set; }

        /// <summary>
        /// This property has no [DataMember], so it is never serialized. As a double it can be
        /// compared numerically, unlike the string StartTime, and it must be set by whoever fills
        /// the object.
        /// </summary>
        public double SortStartTime { get; set; }

        [DataMember]
        public string ScheduleType { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public int DayOfMonth { get; set; }

        [DataMember]
        public bool SecondaryMonthly { get; set; }

        [DataMember]
        public string RestoreToHostId { get; set; }

        [DataMember]
        public string RestoreToHostName { get; set; }

        [DataMember]
        public string RestoreToHostLabel { get; set; }

        [DataMember]
        public List<int> RestoreToUnconfiguredPorts { get; set; }

        [DataMember]
        public string RestoreToUnconfiguredSsoAddress { get; set; }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public string RestoreToLocation { get; set; }

        [DataMember]
        public string RestoreToDatastore { get; set; }

        [DataMember]
        public string SandboxRestoreType { get; set; }

        [DataMember]
        public int AutoDelayDays { get; set; }

        [DataMember]
        public int SubscriberCount { get; set; }

        /// <summary>
        /// Holds base VM summaries rather than the full SummaryVirtualMachineBrief used by the
        /// fuller setting.
        /// </summary>
        [DataMember]
        public List<SummaryVirtualMachineBaseBrief> VirtualMachines { get; set; }

        [DataMember]
        public bool MarkedForDeletion { get; set; }

        [DataMember]
        public bool MarkedForEdit { get; set; }

        [DataMember]
        public bool FilteredOut { get; set; }

        [DataMember]
        public int HostType { get; set; }

        /// <summary>
        /// Creates empty day and VM lists and sets SubscriberCount to 0, while
        /// RestoreToUnconfiguredPorts stays null. As with the fuller brief, deserialization does
        /// not run this constructor.
        /// </summary>
        public SandboxRestoreSettingSafeBrief()
        {
            PrimaryDays = new List<string>();
            SecondaryDays = new List<string>();
            SubscriberCount = 0;
            VirtualMachines = new List<SummaryVirtualMachineBaseBrief>();
        }
    }
}
