/*
 * Serializable snapshot outcome: request and set ids, the detailed SnapshotDetails object,
 * cluster, host and OS type, a status, an error message, and snapshot and wait-heartbeat
 * timestamps.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.VSS
{
    [DataContract]
    public class SnapshotResult
    {
        [DataMember]
        public string SnapshotRequestId { get; set; }

        [DataMember]
        public string SnapshotSetId { get; set; }

        /// <summary>
        /// An AutoResetEvent is a live wait handle: each Set releases one waiting thread and then
        /// resets itself, so two waiters need two Set calls.
        /// </summary>
        [DataMember]
        public AutoResetEvent SnapshotReady { get; set; }

        [DataMember]
        public SnapshotDetails SnapshotDetails { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOsType { get; set; }

        [DataMember]
        public SnapshotResultStatus SnapshotStatus { get; set; }

        [DataMember]
        public ErrorMessage SnapshotError { get; set; }

        [DataMember]
        public DateTime SnapshotTimestamp { get; set; }

        [DataMember]
        public DateTime SnapshotWaitHeartbeat { get; set; }
    }
}
