using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// A scheduled maintenance job.
    /// </summary>
    [DataContract]
    public class MaintenanceRoutine
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public JobOperationType JobOperationType { get; set; }

        [DataMember]
        public DateTime Start { get; set; }

        /// <summary>
        /// A null MaxDuration means no duration limit is stored.
        /// </summary>
        [DataMember]
        public int? MaxDuration { get; set; }

        [DataMember]
        public ScheduleType ScheduleType { get; set; }

        [DataMember]
        public List<DayOfWeek> ScheduleDays { get; set; }

        [DataMember]
        public bool Active { get; set; }

        /// <summary>
        /// A free-form settings string whose format is set by the caller.
        /// </summary>
        [DataMember]
        public string Settings { get; set; }

        /// <summary>
        /// The operations (and sub-operations) that backup agents may still run while in
        /// maintenance.
        /// </summary>
        [DataMember]
        public List<JobOperationType> AllowedOperations { get; set; }

        [DataMember]
        public List<JobSubOperationType> AllowedSubOperations { get; set; }

        /// <summary>
        /// Whether the routine runs alone, with every other job held back.
        /// </summary>
        [DataMember]
        public bool Exclusive { get; set; }

        /// <summary>
        /// Milliseconds a backup agent may stay waiting for its jobs (block) or unblocking before
        /// it counts as stale; null for no limit.
        /// </summary>
        [DataMember]
        public int? BlockCommandTtl { get; set; }

        [DataMember]
        public int? UnblockCommandTtl { get; set; }
    }
}
