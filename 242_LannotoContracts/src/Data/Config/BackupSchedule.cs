/*
 * Describes when backups run: primary and secondary day sets, a start time, schedule type, the job
 * type for each tier and a day of month, plus subscriber and host-type data. The constructor fills
 * every collection and job type, so a new instance can be cloned directly. Clone copies the day
 * lists into new lists and hands the job types to JobType.Clone.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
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

        /// <summary>
        /// Start time defaults to a zero TimeSpan and the schedule is weekly with an unknown host
        /// type. The primary and secondary jobs are backup and offsite backup, each with no
        /// sub-operation.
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
            PrimaryJobType = new JobType() { OperationType = JobOperationType.Backup, SubOperationType = JobSubOperationType.None };
            SecondaryJobType = new JobType() { OperationType = JobOperationType.OffsiteBackup, SubOperationType = JobSubOperationType.None };
            SubscriberCount = 0;
            Cmc = false;
        }

        /// <summary>
        /// PrimaryDays and SecondaryDays must be non-null, because the List constructor throws
        /// ArgumentNullException on null. The new lists mean changing the copy's days leaves the
        /// original untouched. Returns BackupSchedule rather than object, since the class does not
        /// implement ICloneable.
        /// </summary>
        public BackupSchedule Clone()
        {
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
                SubscriberCount = SubscriberCount
            };
        }
    }
}
