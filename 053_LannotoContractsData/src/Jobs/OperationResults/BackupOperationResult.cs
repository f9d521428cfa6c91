using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.Retention;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    /// <summary>
    /// Result of a backup job. Both lists start empty rather than null, so callers can add to them
    /// without a null check.
    /// </summary>
    [DataContract]
    public class BackupOperationResult : BaseOperationResult
    {
        [DataMember]
        public List<ResetFlag> UpdatedResetFlags { get; set; }

        [DataMember]
        public List<RetentionResults> RetentionResults { get; set; }

        /// <summary>
        /// This property should be filled in by the jobs when they create the operation result object. It is used to do
        /// any post-job retention work.
        /// </summary>
        [DataMember]
        public BackupLocation LocationUsed { get; set; }

        [DataMember]
        public VssAgentStatus VssAgentStatus { get; set; }
        [DataMember]
        public BackupData.BackupCbtStatus CbtBackupStatus { get; set; }
        [DataMember]
        public Data.CBT.ValidationStatus CbtValidationStatus { get; set; }
        [DataMember]
        public BackupData.BackupVersionFormat? BackupVersionFormat { get; set; }
        [DataMember]
        public DataTransfer.Dedup.Operations.DataVerificationResults DataVerificationResults { get; set; }
        [DataMember]
        public Cdp.CdpBackupType BackupType { get; set; }

        /// <summary>
        /// The result of the Replication voting, if any. This is null if the job was a replica.
        /// </summary>
        [DataMember]
        public BaseResult ReplicationResult { get; set; }

        /// <summary>
        /// The set of flags that describe the replicated job state at the end of a job.
        /// </summary>
        [DataMember]
        public Replication.ReplicationResponseFlags ReplicationResponseFlags { get; set; }

        /// <summary>
        /// Indicates whether the VM is attached to this job (as in, this job's 'job done' handler should run some code, including the VM being lazy attached) or not (and so the job's 'job done' hearder shouldn't run anything)
        /// </summary>
        public bool IsVmAttached
        {
            // Reads only the VmAttached bit, so any other replication flags set on the result do
            // not change this value.
            get { return ((ReplicationResponseFlags & Replication.ReplicationResponseFlags.VmAttached) != 0); }
            set
            {
                // Setting or clearing touches only the VmAttached bit and leaves every other bit
                // in ReplicationResponseFlags as it was.
                if (value)
                {
                    ReplicationResponseFlags |= Replication.ReplicationResponseFlags.VmAttached;
                }
                else
                {
                    ReplicationResponseFlags &= ~Replication.ReplicationResponseFlags.VmAttached;
                }
            }
        }

        public BackupOperationResult()
        {
            UpdatedResetFlags = new List<ResetFlag>();
            RetentionResults = new List<RetentionResults>();

            // Status fields start at Unknown, CbtAvailable and Healthy, so a job that never sets
            // them reports those values.
            VssAgentStatus = Config.VssAgentStatus.Unknown;
            CbtBackupStatus = BackupData.BackupCbtStatus.CbtAvailable;
            CbtValidationStatus = CBT.ValidationStatus.Healthy;
            BackupType = Cdp.CdpBackupType.Unknown;
        }

        /// <summary>
        /// Builds a shallow copy. The lists, LocationUsed and the result objects are shared with
        /// the original, so changing one also changes the copy.
        /// </summary>
        public override BaseOperationResult Clone()
        {
            return new BackupOperationResult
            {
                TimeStarted = TimeStarted,
                TimeEnded = TimeEnded,
                ActiveDuration = ActiveDuration,
                TotalDuration = TotalDuration,
                JobResult = JobResult,
                VssResult = VssResult,
                OriginalSizeProcessed = OriginalSizeProcessed,
                TreatedSizeProcessed = TreatedSizeProcessed,
                FilesProcessedCount = FilesProcessedCount,
                UncompressedWrittenData = UncompressedWrittenData,
                FirstBackup = FirstBackup,
                HasWarnings = HasWarnings,
                TopLevelErrorMessageBriefs = TopLevelErrorMessageBriefs,
                PostOperationFlag = PostOperationFlag,
                PostponedReason = PostponedReason,
                UpdatedResetFlags = UpdatedResetFlags,
                RetentionResults = RetentionResults,
                LocationUsed = LocationUsed,
                VssAgentStatus = VssAgentStatus,
                CbtBackupStatus = CbtBackupStatus,
                CbtValidationStatus = CbtValidationStatus,
                BackupVersionFormat = BackupVersionFormat,
                DataVerificationResults = DataVerificationResults,
                BackupType = BackupType,
                ReplicationResult = ReplicationResult,
                ReplicationResponseFlags = ReplicationResponseFlags
            };
        }
    }
}
