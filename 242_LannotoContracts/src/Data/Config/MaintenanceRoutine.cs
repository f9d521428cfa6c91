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
    }
}
