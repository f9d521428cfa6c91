/*
 * Event arguments for a schedule firing, carrying the trigger time and the jobs it applies to.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public class ScheduleTriggeredEventArgs : EventArgs
    {
        [DataMember]
        public DateTime TriggerTime { get; set; }
        /// <summary>
        /// Not initialized, so null unless set.
        /// </summary>
        [DataMember]
        public IEnumerable<Job> Jobs { get; set; }
    }
}
