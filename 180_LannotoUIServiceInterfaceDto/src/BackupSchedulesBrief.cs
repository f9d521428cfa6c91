namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using Lannoto.Contracts.Data;

    /// <summary>
    /// The schedule set for one virtual machine, with the combined preview strings.
    /// </summary>
    [DataContract]
    public class BackupScheduleBrief : VirtualMachineBrief
    {
        [DataMember]
        public List<BackupScheduleItemBrief> BackupSchedules { get; set; }

        [DataMember]
        public List<string> Preview { get; set; }

        public BackupScheduleBrief()
        {
            this.BackupSchedules = new List<BackupScheduleItemBrief>();
            this.Preview = new List<string>();
        }
    }

    /// <summary>
    /// One schedule. The Primary and Secondary fields describe the master object, while Label is
    /// the one used by the subobject.
    /// </summary>
    [DataContract]
    public class BackupScheduleItemBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Label { get; set; } // Used by subobject

        [DataMember]
        public string PrimaryLabel { get; set; } // Master object

        [DataMember]
        public string SecondaryLabel { get; set; }  // Master object

        [DataMember]
        public bool Selected { get; set; }

        /// <summary>
        /// 0=monday, 1=tuesday, 2=wednesday, 3=thursday, 4=friday, 5=saturday, 6= sunday
        /// </summary>
        [DataMember]
        public List<string> PrimaryDays { get; set; }

        /// <summary>
        /// Uses the same 0 to 6 day numbering as PrimaryDays, starting from Monday.
        /// </summary>
        [DataMember]
        public List<string> SecondaryDays { get; set; }

        [DataMember]
        public string StartTime { get; set; }

        [DataMember]
        public string ScheduleType { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        /// <summary>
        /// For monthly backups, starts at 1
        /// </summary>
        [DataMember]
        public int DayOfMonth { get; set; }

        /// <summary>
        /// If true: send one backup *after* every cycle of secondary schedules
        /// </summary>
        [DataMember]
        public bool SecondaryMonthly { get; set; }

        /// <summary>
        /// One to four entries per schedule depending on selected options
        /// </summary>
        [DataMember]
        public List<string> Preview { get; set; }

        [DataMember]
        public int SubscriberCount { get; set; }

        /// <summary>
        /// Holds all VirtualMachines subscribed to a BackupSchedule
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

        [DataMember]
        public bool FollowWithOffsite { get; set; }

        /// <summary>
        /// The lists are empty rather than null. The subscriber count starts at 0 until virtual
        /// machines are attached.
        /// </summary>
        public BackupScheduleItemBrief()
        {
            this.PrimaryDays = new List<string>();
            this.SecondaryDays = new List<string>();
            this.Preview = new List<string>();
            this.SubscriberCount = 0;
            this.VirtualMachines = new List<SummaryVirtualMachineBrief>();
        }
    }
}
