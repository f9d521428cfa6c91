/*
 * Serializable backup schedule that pairs a primary and a secondary job under a shared start time,
 * schedule type, host type and flags; each job has its own weekdays and job type. The constructor
 * fills both day lists and both job types, so a new instance can be read or cloned at once. Clone
 * returns a copy whose lists and job types are separate from the source's.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class BackupSchedule : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public IEnumerable<DayOfWeek> PrimaryDays { get; set; }
        [DataMember]
        public IEnumerable<DayOfWeek> SecondaryDays { get; set; }
        [DataMember]
        public TimeSpan StartTime { get; set; }
        [DataMember]
        public ScheduleType ScheduleType { get; set; }
        [DataMember]
        public JobType PrimaryJobType { get; set; }
        [DataMember]
        public JobType SecondaryJobType { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public int DayOfMonth { get; set; }
        [DataMember]
        public bool SecondaryMonthly { get; set; }
        [DataMember]
        public int SubscriberCount { get; set; }
        [DataMember]
        public HostType ScheduleHostType { get; set; }
        [DataMember]
        public bool Cmc { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }

        /// <summary>
        /// The defaults give a weekly schedule with a zero start time, an unknown host type and
        /// DayOfMonth 0. The primary job is Backup and the secondary is OffsiteBackup, both with no
        /// sub-operation. ID stays null and Enabled stays false because they are not set here.
        /// </summary>
        public BackupSchedule()
        {
            PrimaryDays = new List<DayOfWeek>();
            SecondaryDays = new List<DayOfWeek>();
            StartTime = new TimeSpan();
            ScheduleType = ScheduleType.Weekly;
            ScheduleHostType = HostType.Unknown;
            DayOfMonth = 0;
            SecondaryMonthly = false;
            PrimaryJobType = new JobType()
            {
                OperationType = JobOperationType.Backup,
                SubOperationType = JobSubOperationType.None
            };
            SecondaryJobType = new JobType()
            {
                OperationType = JobOperationType.OffsiteBackup,
                SubOperationType = JobSubOperationType.None
            };
            SubscriberCount = 0;
            Cmc = false;
            IsDefault = false;
        }

        public BackupSchedule Clone()
        {
            // Day lists are copied into new lists and job types go through JobType.Clone, so
            // editing the copy's days or job types leaves the source unchanged. PrimaryDays,
            // SecondaryDays and both job types must be non-null, because the List constructor and
            // the Clone calls need an instance.
            return new BackupSchedule()
            {
                ID = ID,
                ScheduleType = ScheduleType,
                Cmc = Cmc,
                DayOfMonth = DayOfMonth,
                Enabled = Enabled,
                PrimaryDays = new List<DayOfWeek>(PrimaryDays),
                PrimaryJobType = PrimaryJobType.Clone(),
                SecondaryJobType = SecondaryJobType.Clone(),
                ScheduleHostType = ScheduleHostType,
                SecondaryDays = new List<DayOfWeek>(SecondaryDays),
                SecondaryMonthly = SecondaryMonthly,
                StartTime = StartTime,
                SubscriberCount = SubscriberCount,
                IsDefault = IsDefault
            };
        }
    }
}
