/*
 * Common result record for a job operation. It holds timings, sizes and counts, the outcome,
 * warnings and error briefs, licence data and post-operation flags. The KnownType list lets the
 * serializer carry any of the eight listed result subtypes wherever BaseOperationResult is
 * declared. HasWarnings is derived: it combines a stored flag with the severities of the error
 * briefs. Clone copies a subset of the fields into a new base instance.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [DataContract]
    [KnownType(typeof(BackupOperationResult))]
    [KnownType(typeof(OffsiteCopyOperationResult))]
    [KnownType(typeof(RetentionOperationResult))]
    [KnownType(typeof(DataVerificationOperationResult))]
    [KnownType(typeof(RdfOptimizationOperationResults))]
    [KnownType(typeof(RetentionCleanupOperationResult))]
    [KnownType(typeof(ConfigBackupOperationResult))]
    [KnownType(typeof(ReplicationSeedImportOperationResult))]

    public class BaseOperationResult
    {
        /// <summary>
        /// Starts with no warnings, an Unknown result, no postponement and an empty brief list, so
        /// a new object has a non-null list for HasWarnings to enumerate.
        /// </summary>
        public BaseOperationResult()
        {
            HasWarnings = false;
            JobResult = BaseResult.Unknown;
            PostponedReason = PostponedReason.None;
            TopLevelErrorMessageBriefs = new List<ErrorMessageBrief>();
        }

        [DataMember]
        public DateTime? TimeStarted { get; set; }
        [DataMember]
        public DateTime? TimeStartedUtc { get; set; }
        [DataMember]
        public DateTime? TimeEnded { get; set; }
        [DataMember]
        public long ActiveDuration { get; set; }
        [DataMember]
        public long TotalDuration { get; set; }
        [DataMember]
        public BaseResult JobResult { get; set; }
        [DataMember]
        public SnapshotResult VssResult { get; set; }
        [DataMember]
        public long TotalSize { get; set; }
        [DataMember]
        public long OriginalSizeProcessed { get; set; }
        [DataMember]
        public long TreatedSizeProcessed { get; set; }
        [DataMember]
        public long FilesProcessedCount { get; set; }
        [DataMember]
        public bool FirstBackup { get; set; }

        /// <summary>
        /// Backing flag set directly through the HasWarnings setter.
        /// </summary>
        private bool _hasWarnings;
        [DataMember]
        public bool HasWarnings
        {
            // True when the stored flag is set or when any brief has Warning severity. For
            // example, a false flag with one Warning brief still reads true, so setting false
            // cannot clear warnings that come from briefs.
            get
            {
                if (_hasWarnings)
                {
                    return true;
                }

                return TopLevelErrorMessageBriefs
                    .Where(x => x.Severity == ErrorMessageSeverity.Warning)
                    .Any();
            }
            set { _hasWarnings = value; }
        }

        [DataMember]
        public bool SplaLicense { get; set; }
        [DataMember]
        public string LicenseKey { get; set; }
        [DataMember]
        public long TotalVmSourceSize { get; set; }
        [DataMember]
        public long TotalLatestSize { get; set; }
        [DataMember]
        public long UncompressedWrittenData { get; set; }
        [DataMember]
        public bool? DedupEnabled { get; set; }
        [DataMember]
        public bool MigratedToV7 { get; set; }
        [DataMember]
        public long DiskSize { get; set; }
        [DataMember]
        public long DiskFreeSpace { get; set; }
        [DataMember]
        public ResetCorruptionDetail ResetCorruptionDetail { get; set; }
        [DataMember]
        public long TotalProtectedVmDataSize { get; set; }
        [DataMember]
        public long BackupLocationTrackedSize { get; set; }

        /// <summary>
        /// HasWarnings enumerates this list whenever the flag is false, so it must be non-null at
        /// that point.
        /// </summary>
        [DataMember]
        public IEnumerable<ErrorMessageBrief> TopLevelErrorMessageBriefs { get; set; }

        [DataMember] 
        public PostOperationFlags PostOperationFlag { get; set; }
        
        [DataMember] 
        public PostponedReason PostponedReason { get; set; }

        /// <summary>
        /// Copies the stored flag, not the derived value, so warnings from briefs stay derived in
        /// the copy. The brief list is shared by reference, not duplicated.
        /// </summary>
        public virtual BaseOperationResult Clone()
        {
            return new BaseOperationResult()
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
                HasWarnings = this._hasWarnings,
                TopLevelErrorMessageBriefs = this.TopLevelErrorMessageBriefs,
                PostOperationFlag = this.PostOperationFlag,
                PostponedReason = this.PostponedReason
            };
        }

        /// <summary>
        /// Bit flags that can be combined; setting DisableConcurrency and VirtualMachineNotFound
        /// together gives 3.
        /// </summary>
        [Flags]
        public enum PostOperationFlags
        {
            DisableConcurrency = 1,
            VirtualMachineNotFound = 1 << 1
        }
    }
}
