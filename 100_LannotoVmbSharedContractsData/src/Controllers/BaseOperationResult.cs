/*
 * Carries the outcome of a job operation as a data contract: timings, sizes and counts, job and
 * snapshot results, licence details, warning briefs, post-operation flags and a postponement
 * reason. The constructor seeds defaults, HasWarnings combines a stored flag with the severity of
 * the briefs, and Clone makes a shallow copy of a subset of the properties. Derived result types
 * are registered as known types so they can travel where this base type is declared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    /// <summary>
    /// DataContractSerializer accepts a derived type in a member or payload typed as
    /// BaseOperationResult only if it is listed here, so each new result subclass needs its own
    /// KnownType entry.
    /// </summary>
    [DataContract]
    [KnownType(typeof(BackupOperationResult))]
    [KnownType(typeof(OffsiteCopyOperationResult))]
    [KnownType(typeof(RetentionOperationResult))]
    [KnownType(typeof(DataVerificationOperationResult))]
    [KnownType(typeof(BackupLocationOptimizationResult))]
    [KnownType(typeof(RetentionCleanupOperationResult))]
    [KnownType(typeof(ConfigBackupOperationResult))]
    [KnownType(typeof(ReplicationSeedImportOperationResult))]
    public class BaseOperationResult
    {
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

        private bool _hasWarnings;

        /// <summary>
        /// The serialized value comes from the getter, so a round trip stores the combined result
        /// in _hasWarnings: a result holding a warning brief deserializes with the flag itself
        /// true.
        /// </summary>
        [DataMember]
        public bool HasWarnings
        {
            // True when the flag is set or any brief is a warning. A null
            // TopLevelErrorMessageBriefs, which deserialization can produce, counts as no briefs.
            get =>  (_hasWarnings || TopLevelErrorMessageBriefs?.Where(x =>
                         x.Severity == ErrorMessageSeverity.Warning).Any() == true);
            set => _hasWarnings = value;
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

        /// <summary>
        /// DataContractSerializer does not run constructors when it deserializes, so these defaults
        /// hold only for objects created in code.
        /// </summary>
        public BaseOperationResult()
        {
            // This clears only the stored flag; HasWarnings can still read true once briefs with
            // warning severity are added.
            HasWarnings = false;
            JobResult = BaseResult.Unknown;
            PostponedReason = PostponedReason.None;
            // An empty list keeps the HasWarnings getter and other readers from meeting null on
            // newly built results.
            TopLevelErrorMessageBriefs = new List<ErrorMessageBrief>();
        }

        [DataMember]
        public long BackupLocationTrackedSize { get; set; }

        [DataMember]
        public IEnumerable<ErrorMessageBrief> TopLevelErrorMessageBriefs { get; set; }

        [DataMember]
        public PostOperationFlags PostOperationFlag { get; set; }

        [DataMember]
        public PostponedReason PostponedReason { get; set; }

        public virtual BaseOperationResult Clone()
        {
            // Only the listed properties are copied; the others, such as TimeStartedUtc and
            // TotalSize, keep constructor defaults in the copy. TopLevelErrorMessageBriefs is the
            // same collection reference, so changes to a mutable list show through both objects.
            // The field rather than the property is copied, so the copy's stored flag matches the
            // original's while its getter recomputes warnings from the shared briefs.
            return new BaseOperationResult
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
                HasWarnings = _hasWarnings,
                TopLevelErrorMessageBriefs = TopLevelErrorMessageBriefs,
                PostOperationFlag = PostOperationFlag,
                PostponedReason = PostponedReason
            };
        }
        /// <summary>
        /// Values are distinct powers of two so they combine with bitwise OR; for example
        /// DisableConcurrency | VmMoved is 0x9, and a single flag is tested with (value &amp;
        /// VmMoved) != 0.
        /// </summary>
        [Flags]
        public enum PostOperationFlags
        {
            /// <summary>
            /// Disable the concurrency on next operation of the same type
            /// </summary>
            DisableConcurrency = 0x1,
            /// <summary>
            /// Can't find virtual machine which is part of the backup
            /// </summary>
            VirtualMachineNotFound = 0x2,
            VssUpgrade = 0x4,
            // Appended for the job handler (281): the machine moved to another host, and its
            // concurrency was set below zero (values chosen in this build).
            VmMoved = 0x8,
            NegativeConcurrencyChanged = 0x10
        }
    }
}
