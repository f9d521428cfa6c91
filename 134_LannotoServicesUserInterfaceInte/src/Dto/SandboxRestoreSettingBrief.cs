/*
 * Carries one sandbox restore setting as a serializable data contract with no logic of its own. It
 * holds a schedule (day lists, start time, type, day of month and preview lines), the host to
 * restore to, and the restore location and datastore. The host is given either as an existing host
 * by id and name, or as an unconfigured host with address, credentials and ports. It also holds
 * the affected virtual machines and some list-state flags, and every property is a DataMember.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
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

        /// <summary>
        /// Both day lists are plain strings, and this class enforces no format on them. If a list
        /// is missing from incoming data it stays null rather than empty, so check it before
        /// iterating.
        /// </summary>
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

        /// <summary>
        /// This int is 0 when not sent, and nothing in this class limits its range or ties it to
        /// SecondaryMonthly.
        /// </summary>
        [DataMember]
        public int DayOfMonth { get; set; }

        [DataMember]
        public bool SecondaryMonthly { get; set; }

        [DataMember]
        public List<string> Preview { get; set; }

        [DataMember]
        public string RestoreToHostId { get; set; }

        [DataMember]
        public string RestoreToHostName { get; set; }

        [DataMember]
        public string RestoreToHostLabel { get; set; }

        /// <summary>
        /// The unconfigured-host members sit beside the RestoreToHost members, and no rule here
        /// chooses between the two groups. Both groups may be filled, or both left empty.
        /// </summary>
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
        /// The ports are ints, and this class does not check their range.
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
        /// This list reuses SummaryVirtualMachineBrief and arrives null when it is not sent.
        /// </summary>
        [DataMember]
        public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }

        [DataMember]
        public bool MarkedForDeletion { get; set; }

        [DataMember]
        public bool MarkedForEdit { get; set; }

        [DataMember]
        public bool FilteredOut { get; set; }

        /// <summary>
        /// HostType is a plain int, so any integer deserializes into it.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }
    }
}
