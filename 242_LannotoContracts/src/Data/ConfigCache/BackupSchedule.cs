/*
 * Serializable definition of one backup schedule. It holds a start time and schedule type, two
 * weekday sets each with its own job type, and day-of-month settings. It also lists the virtual
 * machine ids it covers and an optional nested sandbox restore setting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security;
using Lannoto.Contracts.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Newtonsoft.Json;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class BackupSchedule
    {
        [DataMember]
        public string Id { get; set; }
        /// <summary>
        /// Nothing in this class keeps PrimaryDays and SecondaryDays disjoint or non-null, so a day
        /// may appear in both sets.
        /// </summary>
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
        public HostType ScheduleHostType { get; set; }
        [DataMember]
        public bool Cmc { get; set; }
        /// <summary>
        /// No default is assigned anywhere in this class, so this list stays null until something
        /// sets it.
        /// </summary>
        [DataMember]
        public List<string> VirtualMachineDbIds { get; set; } 
        [DataMember]
        public SandboxRestoreSetting SandboxRestoreSetting { get; set; }
    }
}
