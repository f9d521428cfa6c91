using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Replication;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Progress and size figures for one job while it runs, sent between services.
    /// </summary>
    [DataContract]
    public class InterimJobValues
    {
        [DataMember]
        public String VirtualMachineDbId { get; set; }

        [DataMember]
        public String JobId { get; set; }

        [DataMember]
        public JobOperationType OperationType { get; set; }

        [DataMember]
        public BaseResult JobResult { get; set; }

        [DataMember]
        public bool HasWarnings { get; set; }

        [DataMember]
        public DateTime? TimeStarted { get; set; }

        /// <summary>
        /// Total size of the latest version of VHD(s) for this job.
        /// </summary>
        [DataMember]
        public long TotalLatestSize { get; set; }

        /// <summary>
        /// Transferred size, in total, of the VHD(s) for this job.
        /// </summary>
        [DataMember]
        public long TotalSize { get; set; }

        /// <summary>
        /// Sum of number of bytes processed for all VHD(s) before any optimization processing
        /// </summary>
        [DataMember]
        public long OriginalSizeProcessed { get; set; }

        /// <summary>
        /// Sum of number of bytes processed for all VHD(s) after any optimization processing
        /// </summary>
        [DataMember]
        public long TreatedSizeProcessed { get; set; }

        /// <summary>
        /// Total space used by all VHD(s) for this job on hosts
        /// </summary>
        [DataMember]
        public long TotalVmSourceSize { get; set; }

        [DataMember]
        public long TotalDuration { get; set; }

        [DataMember]
        public JobSubOperationType JobSubOperationType { get; set; }

        [DataMember]
        public BaseResult ReplicationResult { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }

        [DataMember]
        public Vmb.SharedContracts.Data.Replication.ReplicationResponseFlags ReplicationResponseFlags { get; set; }

        /// <summary>
        /// Shallow copy: JobResult and ReplicationResult stay shared with the source, so mutating a
        /// result object changes both.
        /// </summary>
        public InterimJobValues Clone()
        {
            return new InterimJobValues
            {
                VirtualMachineDbId = VirtualMachineDbId,
                JobId = JobId,
                OperationType = OperationType,
                JobResult = JobResult,
                HasWarnings = HasWarnings,
                TimeStarted = TimeStarted,
                TotalLatestSize = TotalLatestSize,
                TotalSize = TotalSize,
                OriginalSizeProcessed = OriginalSizeProcessed,
                TreatedSizeProcessed = TreatedSizeProcessed,
                TotalVmSourceSize = TotalVmSourceSize,
                TotalDuration = TotalDuration,
                JobSubOperationType = JobSubOperationType,
                ReplicationResult = ReplicationResult,
                ReplicationResponseFlags = ReplicationResponseFlags,
                BackupLocationPoolId = BackupLocationPoolId
            };
        }

        /// <summary>
        /// Derives a separate replication job from this job's values. It gets a fresh JobId so it
        /// never collides with the source job, and its JobResult is taken from ReplicationResult.
        /// If ReplicationResult is null, the new job has no result. The source instance is left
        /// unchanged.
        /// </summary>
        public InterimJobValues ToReplicationJob()
        {
            InterimJobValues replicationJob = Clone();
            // Must follow Clone, which copied the source JobId.
            replicationJob.JobId = Guid.NewGuid().ToString();
            replicationJob.OperationType = JobOperationType.Replication;
            replicationJob.JobSubOperationType = JobSubOperationType.None;
            // Assigned after Clone, so this reads the copied ReplicationResult, which is the same
            // instance as the source's.
            replicationJob.JobResult = replicationJob.ReplicationResult;
            return replicationJob;
        }
    }
}
