/*
 * Carries the outcome of one backup run across a data contract: the reset flags that were updated,
 * retention results, the location used in two forms, VSS, CBT and replication state, the backup
 * type and the entities affected. The constructor gives the lists and enums their starting values.
 * IsVmAttached holds no state of its own; it reads and writes one bit of ReplicationResponseFlags.
 * Clone builds a copy property by property, copying references, so the copy and the original share
 * the same lists.
 */
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Controllers.Retention;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.Data.Replication;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class BackupOperationResult : BaseOperationResult
    {
        [DataMember]
        public List<ResetFlag> UpdatedResetFlags { get; set; }

        [DataMember]
        public List<RetentionResults> RetentionResults { get; set; }

        /// <summary>
        /// LocationUsed is the Config BackupLocation, while SblLocationUsed below is the
        /// BackupLocation type from Lannoto.Store.Contracts.Locations. Both are serialized, so a
        /// result may carry either or both.
        /// </summary>
        [DataMember]
        public BackupLocation LocationUsed { get; set; }

        [DataMember]
        public Lannoto.Store.Contracts.Locations.BackupLocation SblLocationUsed { get; set; }

        [DataMember]
        public VssAgentStatus VssAgentStatus { get; set; }

        [DataMember]
        public BackupCbtStatus CbtBackupStatus { get; set; }

        [DataMember]
        public CBT.ValidationStatus CbtValidationStatus { get; set; }

        /// <summary>
        /// Nullable, so null means no format was recorded. The constructor leaves it unset.
        /// </summary>
        [DataMember]
        public BackupVersionFormat? BackupVersionFormat { get; set; }

        [DataMember]
        public IList<AffectedEntity> AffectedEntities { get; set; }

        [DataMember]
        public CdpBackupType BackupType { get; set; }

        [DataMember]
        public BaseResult ReplicationResult { get; set; }

        [DataMember]
        public ReplicationResponseFlags ReplicationResponseFlags { get; set; }

        /// <summary>
        /// Not a data member. Its value reaches the other side only through
        /// ReplicationResponseFlags.
        /// </summary>
        public bool IsVmAttached
        {
            get
            {
                // True only when every bit of VmAttached is set in the flags. Any other flags
                // present do not change the answer.
                return (ReplicationResponseFlags & ReplicationResponseFlags.VmAttached) == ReplicationResponseFlags.VmAttached;
            }
            set
            {
                if (value)
                {
                    ReplicationResponseFlags |= ReplicationResponseFlags.VmAttached;
                }
                else
                {
                    // Clears just the VmAttached bits. If the flags held VmAttached and one other
                    // flag, only the other flag is left afterwards.
                    ReplicationResponseFlags &= ~ReplicationResponseFlags.VmAttached;
                }
            }
        }

        /// <summary>
        /// These starting values apply to results built in code. DataContractSerializer does not
        /// run constructors when deserializing, so members missing from a message stay null or
        /// default.
        /// </summary>
        public BackupOperationResult() : base()
        {
            UpdatedResetFlags = new List<ResetFlag>();
            RetentionResults = new List<RetentionResults>();
            VssAgentStatus = VssAgentStatus.Unknown;
            CbtBackupStatus = BackupCbtStatus.CbtAvailable;
            CbtValidationStatus = CBT.ValidationStatus.Healthy;
            BackupType = CdpBackupType.Unknown;
            AffectedEntities = new List<AffectedEntity>();
        }

        /// <summary>
        /// The new object's constructor runs first, and its fresh lists are then replaced by the
        /// original's. Adding to UpdatedResetFlags, RetentionResults or AffectedEntities on either
        /// object therefore shows on both. A property added to this class or to the base must also
        /// be listed here, or the copy keeps that property's default.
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
                SblLocationUsed = SblLocationUsed,
                VssAgentStatus = VssAgentStatus,
                CbtBackupStatus = CbtBackupStatus,
                CbtValidationStatus = CbtValidationStatus,
                BackupVersionFormat = BackupVersionFormat,
                AffectedEntities = AffectedEntities,
                BackupType = BackupType,
                ReplicationResult = ReplicationResult,
                ReplicationResponseFlags = ReplicationResponseFlags

            };
        }
    }
}
