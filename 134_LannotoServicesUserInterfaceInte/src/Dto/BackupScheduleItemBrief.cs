/*
 * Describes one backup schedule for serialization. It holds the ID and labels, primary and
 * secondary day lists, start time, schedule type, day of month, preview strings, subscriber count
 * and listed virtual machines, plus flags for selection, deletion, editing and filtering.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class BackupScheduleItemBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string PrimaryLabel { get; set; }

        [DataMember]
        public string SecondaryLabel { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        /// <summary>
        /// None of the lists here is initialized, so each one stays null until assigned.
        /// </summary>
        [DataMember]
        public List<string> PrimaryDays { get; set; }

        [DataMember]
        public List<string> SecondaryDays { get; set; }

        /// <summary>
        /// Start time and schedule type travel as plain strings, so no time or type format is
        /// checked at this level.
        /// </summary>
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

        [DataMember]
        public int SubscriberCount { get; set; }

        [DataMember]
        public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }

        [DataMember]
        public bool MarkedForDeletion { get; set; }

        [DataMember]
        public bool MarkedForEdit { get; set; }

        [DataMember]
        public bool FilteredOut { get; set; }

        [DataMember]
        public bool FollowWithOffsite { get; set; }

        [DataMember]
        public bool Cmc { get; set; }
    }
}
