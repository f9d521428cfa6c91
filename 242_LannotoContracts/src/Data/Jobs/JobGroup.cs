/*
 * Serializable group of shared Job records with a concurrency identifier, per-host concurrency
 * limits, a priority timestamp and the group's early snapshot state.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;
using System.Collections.Generic;
namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public class JobGroup : IIdentifiable
    {
        [DataMember]
        public String ID { get; set; }
        [DataMember]
        public String ConcurrencyIdentifier { get; set; }
        [DataMember]
        public List<Vmb.SharedContracts.Data.Jobs.Job> JobList { get; set; }
        /// <summary>
        /// Nullable; the constructor leaves it null.
        /// </summary>
        [DataMember]
        public DateTime? LastProcessAttempt { get; set; }
        [DataMember]
        public JobGroupEarlySnapshotDetails EarlySnapshotDetails { get; set; }
        [DataMember]
        public bool BatchingInProgress { get; set;}
        [DataMember]
        public int HostMaxConcurrency { get; set; }
        [DataMember]
        public int HostMaxOffsiteConcurrency { get; set; }
        /// <summary>
        /// Not nullable and not set by the constructor, so a new group holds DateTime.MinValue
        /// until it is assigned.
        /// </summary>
        [DataMember]
        public DateTime PriorityTimestamp { get; set; }

        /// <summary>
        /// Gives empty defaults so callers can add jobs and read snapshot details without null
        /// checks; DataContractSerializer skips these assignments when it deserializes an instance.
        /// </summary>
        public JobGroup() {
            this.ConcurrencyIdentifier = "";
            this.JobList = new List<Vmb.SharedContracts.Data.Jobs.Job>();
            this.EarlySnapshotDetails = new JobGroupEarlySnapshotDetails();
            this.BatchingInProgress = false;
        }
    }
}
