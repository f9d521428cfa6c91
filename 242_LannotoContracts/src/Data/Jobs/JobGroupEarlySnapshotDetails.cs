/*
 * Serializable early-snapshot state for a JobGroup: the request time, required and retry-mode
 * flags, status, error message and snapshot identifier.
 */
using System.Runtime.Serialization;
using System;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Contracts.Data.Jobs {
    [DataContract]
    public class JobGroupEarlySnapshotDetails {

        [DataMember]
        public DateTime? EarlySnapshotRequestedTime { get; set; }
        [DataMember]
        public bool EarlySnapshotRequired { get; set; }
        [DataMember]
        public bool EarlySnapshotWaitForRetryMode { get; set; }
        [DataMember]
        public bool EarlySnapshotAbortRetryMode { get; set; }
        [DataMember]
        public JobGroupEarlySnapshotStatus EarlySnapshotStatus { get; set; }
        [DataMember]
        public ErrorMessage EarlySnapshotErrorMessage { get; set; }
        [DataMember]
        public String SnapshotIdentifier { get; set; }

        /// <summary>
        /// Sets every field explicitly: status starts at Pending, with no request time, no error
        /// and an empty identifier. DataContractSerializer bypasses this constructor when it
        /// deserializes an instance.
        /// </summary>
        public JobGroupEarlySnapshotDetails() {
            this.EarlySnapshotRequestedTime = null;
            this.EarlySnapshotRequired = false;
            this.EarlySnapshotWaitForRetryMode = false;
            this.EarlySnapshotAbortRetryMode = false;
            this.EarlySnapshotStatus = JobGroupEarlySnapshotStatus.Pending;
            this.EarlySnapshotErrorMessage = null;
            this.SnapshotIdentifier = "";
        }
    }
}
