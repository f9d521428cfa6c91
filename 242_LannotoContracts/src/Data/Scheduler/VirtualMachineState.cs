/*
 * Holds stored scheduler state for one VM and job type: run and success history, current status,
 * enablement, CDP frequency and pause, the next scheduled run with its schedule id, and a
 * postponement reason. Sync merges a newer state into this one, and ToString gives a short label
 * for logs.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Contracts.Data.Scheduler
{
    [DataContract]
    public class VirtualMachineState
    {
        public VirtualMachineState()
        {
            PostponedReason = PostponedReason.None;
        }

        [DataMember]
        public ClusterVmIdentifier ClusterVmIdentifier { get; set; }

        [DataMember]
        public JobType JobType { get; set; }

        [DataMember]
        public DateTime LastRun { get; set; }

        [DataMember]
        public DateTime? LastSuccessfulVersionTimeUtc { get; set; }

        [DataMember]
        public DateTime? LastSuccessfulOperationTime { get; set; }

        [DataMember]
        public string LastSuccessfulBackupLocationId { get; set; }

        [DataMember]
        public string LastSuccessfulRealmId { get; set; }

        [DataMember]
        public VirtualMachineStateCurrentStatus CurrentStatus { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public TimeSpan? CdpFrequency { get; set; }
        /// <summary>
        /// Derived from CdpFrequency and not a DataMember, so it is not serialized; a receiver
        /// recomputes it from the frequency.
        /// </summary>
        public bool CdpEnabled => CdpFrequency.HasValue;

        [DataMember]
        public DateTime? NextScheduledRun { get; set; }

        [DataMember]
        public DateTime PauseCdpUntil { get; set; }

        [DataMember]
        public string SelectedScheduleId { get; set; }

        [DataMember]
        public bool LastCdpFailed { get; set; }

        [DataMember]
        public PostponedReason PostponedReason { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder("VMState:[");
            // Yields "VMState:[" followed by the identifier, a space and the operation type, then
            // "/" and the sub-type only when that is not None, and a closing "]".
            sb.Append(ClusterVmIdentifier).Append(' ').Append(JobType.OperationType);
            if (JobType.SubOperationType != JobSubOperationType.None)
            {
                sb.Append('/').Append(JobType.SubOperationType);
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Only Enabled, CdpFrequency, NextScheduledRun and SelectedScheduleId come from
        /// newVmState, and newVmState must not be null; run history, status, pause and postponement
        /// keep their current values.
        /// </summary>
        public void Sync(VirtualMachineState newVmState)
        {
            var now = DateTime.Now;
            Enabled = newVmState.Enabled;
            CdpFrequency = newVmState.CdpFrequency;
            // The schedule is replaced unless both states have a next run and this state's run is
            // already past. With now at 10:00, a current 09:00 and a new 11:00, nothing is copied,
            // so the overdue 09:00 run and its schedule id remain; with a current 12:00 it becomes
            // 11:00. DateTime.Now is local time, and the comparison ignores DateTimeKind.
            if (!newVmState.NextScheduledRun.HasValue ||
                !NextScheduledRun.HasValue ||
                NextScheduledRun >= now)
            {
                NextScheduledRun = newVmState.NextScheduledRun;
                SelectedScheduleId = newVmState.SelectedScheduleId;
            }
        }
    }
}
