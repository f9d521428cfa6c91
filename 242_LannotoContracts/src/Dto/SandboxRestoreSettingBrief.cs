/*
 * Serializable sandbox restore schedule. It carries an identity and labels, primary and secondary
 * day lists, a start time, a schedule type, monthly options and a preview list. The restore target
 * is either a configured host, given by id, name and label, or an unconfigured host, given by
 * address, auth token, credentials, ports and SSO address. It also carries VM summaries, a
 * subscriber count and UI flags for selection, deletion, edit and filtering.
 * SandboxRestoreSettingSafeBrief mirrors it with fewer members.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class SandboxRestoreSettingBrief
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
        [DataMember]
        public string ScheduleType { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public int DayOfMonth { get; set; }
        [DataMember]
        public bool SecondaryMonthly { get; set; }
        [DataMember]
        public List<string> Preview { get; set; }
        /// <summary>
        /// These three members describe a configured target host. The RestoreToUnconfigured members
        /// below describe a host reached by address instead.
        /// </summary>
        [DataMember]
        public string RestoreToHostId { get; set; }
        [DataMember]
        public string RestoreToHostName { get; set; }
        [DataMember]
        public string RestoreToHostLabel { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostAddress { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostLabel { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostAuthToken { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostName { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredCredentialsId { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredDomain { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredUsername { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredPassword { get; set; }
        /// <summary>
        /// Because this is a list, a target may name several ports or none. The constructor leaves
        /// it null.
        /// </summary>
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
        /// The full SummaryVirtualMachineBrief is used here, where the reduced brief uses
        /// SummaryVirtualMachineBaseBrief.
        /// </summary>
        [DataMember]
        public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }
        [DataMember]
        public bool MarkedForDeletion { get; set; }
        [DataMember]
        public bool MarkedForEdit { get; set; }
        [DataMember]
        public bool FilteredOut { get; set; }
        [DataMember]
        public int HostType { get; set; }

        /// <summary>
        /// Starts the day, preview and VM lists empty so callers can add to them without null
        /// checks, and sets SubscriberCount to 0, which is already its default. The ports list and
        /// all strings stay null. Deserialization bypasses this constructor, so deserialized lists
        /// hold whatever the payload had.
        /// </summary>
        public SandboxRestoreSettingBrief()
        {
            PrimaryDays = new List<string>();
            SecondaryDays = new List<string>();
            Preview = new List<string>();
            SubscriberCount = 0;
            VirtualMachines = new List<SummaryVirtualMachineBrief>();
        }
    }
}
