// ReSharper disable once SuggestVarOrType_Elsewhere

using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Replication;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    /// <summary>
    /// Result of a backup job. Besides the timings and counters inherited from BaseOperationResult,
    /// it reports the backup chain's reset flags and retention results, the location used, VSS, CBT
    /// and data verification status, the CDP backup type and the replication outcome.
    /// </summary>
    [DataContract]
    public class BackupOperationResult : BaseOperationResult
    {
        #region Properties
        /// <summary>
        /// Holds the backup chain's latest reset flag collection. This includes the current reset flag as well.
        /// </summary>
        [DataMember]
        public List<ResetFlag> UpdatedResetFlags { get; set; }

        /// <summary>
        /// Holds the backup chain's latest retention results.
        /// </summary>
        [DataMember]
        public List<RetentionResults> RetentionResults { get; set; }

        [DataMember]
        public BackupLocation LocationUsed { get; set; }

        [DataMember]
        public VssAgentStatus VssAgentStatus { get; set; }

        [DataMember]
        public BackupCbtStatus CbtBackupStatus { get; set; }

        [DataMember]
        public ValidationStatus CbtValidationStatus { get; set; }

        /// <summary>
        /// Nullable, so null shows that no format was reported.
        /// </summary>
        [DataMember]
        public BackupVersionFormat? BackupVersionFormat { get; set; }

        [DataMember]
        public DataVerificationResults DataVerificationResults { get; set; }

        [DataMember]
        public CdpBackupType BackupType { get; set; }

        [DataMember]
        public BaseResult ReplicationResult { get; set; }

        /// <summary>
        /// Bit flags; IsVmAttached reads and writes one bit of this value, so this member is what
        /// carries that state when serialized.
        /// </summary>
        [DataMember]
        public ReplicationResponseFlags ReplicationResponseFlags { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is VM attached; only applicable for cluster VMs being backed up by individual hosts
        /// </summary>
        public bool IsVmAttached
        {
            // IsVmAttached has no DataMember attribute and is not serialized itself; it is true
            // when the VmAttached bit is set, whatever the other bits hold.
            get => (ReplicationResponseFlags & ReplicationResponseFlags.VmAttached) != 0;
            set
            {
                if (value)
                {
                    // OR sets only this bit; setting true when it is already set leaves the flags
                    // unchanged.
                    ReplicationResponseFlags |= ReplicationResponseFlags.VmAttached;
                }
                else
                {
                    // AND with the complement clears only the VmAttached bit: flags holding
                    // VmAttached and another bit X become just X, so other response flags survive.
                    ReplicationResponseFlags &= ~ReplicationResponseFlags.VmAttached;
                }
            }
        }
        #endregion
                                                                                                    
        #region Constructors

        /// <summary>
        /// Lists start empty so operations can append reset flags and retention results without
        /// null checks. LocationUsed, BackupVersionFormat, DataVerificationResults and
        /// ReplicationResult are left null.
        /// </summary>
        public BackupOperationResult()
        {
            UpdatedResetFlags = new List<ResetFlag>();
            RetentionResults = new List<RetentionResults>();
            // Initialise with these defaults, if available or Operations will override them
            VssAgentStatus = VssAgentStatus.Unknown;
            CbtBackupStatus = BackupCbtStatus.CbtAvailable;
            CbtValidationStatus = ValidationStatus.Healthy;
            BackupType = CdpBackupType.Unknown;
        }
        #endregion

        /// <summary>
        /// Builds a new result through the constructor, then the object initializer overwrites
        /// those defaults with this instance's inherited and own values. The copy is shallow:
        /// UpdatedResetFlags and RetentionResults are the same List instances, so adding to the
        /// clone's list also changes the original's. A member added to this class or its base is
        /// copied only if listed here; otherwise the clone keeps the constructor default. The
        /// return type is the base type, so callers cast to reach backup members.
        /// </summary>
        public override BaseOperationResult Clone()
        {
            BackupOperationResult clone = new BackupOperationResult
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
            return clone;
        }
    }
}
