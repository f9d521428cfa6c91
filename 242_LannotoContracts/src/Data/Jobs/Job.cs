/*
 * Defines the serializable job record, which carries host, VM, customer and scheduling details
 * along with parameter, result and retrospective objects whose actual type depends on the
 * operation. The constructor sets defaults so that a new job has non-null nested objects and its
 * own random dedup token. CopyBasicJobDetailsAsNewJobIdForRetryPurposes builds a fresh job with a
 * new ID from the identifying and scheduling fields. ToReplicationJob builds on that copy to turn
 * a finished backup into a replication job. ToSlim projects a subset of fields into a SlimJob, and
 * the Entity property derives a VM identifier lazily from the stored IDs.
 */
namespace Lannoto.Contracts.Data.Jobs {
    using Lannoto.Contracts.DataBehaviors;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.Jobs.OperationParameters;
    using Lannoto.Contracts.Data.Jobs.OperationResults;
    using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
    using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.HostManagement;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;

    /// <summary>
    /// Only members marked DataMember are serialized, so the entity field itself is not written.
    /// The Entity property is written, though, so whatever its getter returns at serialization
    /// time, including a lazily built identifier, goes out.
    /// </summary>
    [DataContract]
    public class Job : IIdentifiable, IComparable<Job> {

        /// <summary>
        /// Backing store for Entity; it stays null until it is assigned or until Entity is first
        /// read while VirtualMachineSystemId is non-empty.
        /// </summary>
        EntityIdentifier entity;

        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string GroupId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string VirtualMachineDbId { get; set; }
        [DataMember]
        public string VmName { get; set; }
        [DataMember]
        public JobType JobType { get; set; }
        [DataMember]
        public JobFollowUpBehavior JobFollowUpBehavior { get; set; }
        [DataMember]
        public PostponedReason PostponedReason { get; set; }
        [DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }
        [DataMember]
        public TriggerType TriggerType { get; set; }
        [DataMember]
        public DateTime? ScheduledTime { get; set; }
        [DataMember]
        public DateTime OperationTime { get; set; }
        [DataMember]
        public DateTime EnqueueTime { get; set; }
        [DataMember]
        public BaseOperationParameters OperationParameters { get; set; }
        [DataMember]
        public BaseOperationRetrospective OperationRetrospective { get; set; }
        [DataMember]
        public BaseOperationResult OperationResult { get; set; }
        [DataMember]
        public IEnumerable<JobFile> JobFiles { get; set; }
        [DataMember]
        public BasePreloadedConfig PreloadedConfig { get; set; }
        /// <summary>
        /// The constructor gives each new Job a fresh random GUID string here, so a retry or
        /// replication copy gets its own token rather than the original's.
        /// </summary>
        [DataMember]
        public string DedupServiceAuthenticationToken { get; set; }
        [DataMember]
        public bool Cancelled { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string CustomerUsername { get; set; }
        [DataMember]
        public string CustomerDisplayName { get; set; }
        /// <summary>
        /// This holds default(DateTime) until SetPriorityTimestamp runs; neither copy method
        /// carries it over.
        /// </summary>
        [DataMember]
        public DateTime PriorityTimestamp { get; set; }
        [DataMember]
        public int HostMaxConcurrency { get; set; }
        [DataMember]
        public int HostMaxOffsiteConcurrency { get; set; }
        [DataMember]
        public string TargetBackupAgent { get; set; }
        [DataMember]
        public bool ExclusiveJob { get; set; }
        [DataMember]
        public string ReplicationHostId { get; set; }

        [DataMember]
        public EntityIdentifier Entity {
            get {
                // The identifier is built on the first read and then cached, so later changes to
                // CustomerId, ClusterId or VirtualMachineSystemId do not alter an entity that
                // already exists. A null or empty VirtualMachineSystemId leaves the result null,
                // and setting Entity to null lets the next read rebuild it.
                if (entity == null && !string.IsNullOrEmpty(VirtualMachineSystemId)) {
                    entity = new VirtualMachineIdentifier(CustomerId, ClusterId, VirtualMachineSystemId);
                }

                return entity;
            }
            set {
                entity = value;
            }
        }

        /// <summary>
        /// The defaults keep JobType, JobFiles, OperationResult, OperationParameters and
        /// OperationRetrospective non-null, so callers can read them at once. PreloadedConfig is
        /// explicitly null, and the IDs, names and times keep their type defaults.
        /// </summary>
        public Job() {
            JobFollowUpBehavior = JobFollowUpBehavior.AlwaysRun;
            JobType = new JobType();
            HostType = HostType.Unknown;
            TriggerType = TriggerType.Unknown;
            JobFiles = new List<JobFile>();
            OperationResult = new BaseOperationResult();
            OperationParameters = new BaseOperationParameters();
            OperationRetrospective = new BaseOperationRetrospective();
            PreloadedConfig = null;
            Cancelled = false;
            DedupServiceAuthenticationToken = Guid.NewGuid().ToString();
            PostponedReason = PostponedReason.None;
        }

        /// <summary>
        /// Orders jobs by ordinal comparison of their IDs; equal IDs give 0. A null other throws.
        /// </summary>
        public int CompareTo(Job other) {
            // CompareOrdinal ranks a null ID below any string, so jobs with a null ID sort first;
            // two null IDs are caught here and give 0.
            if (ID == other.ID)
                return 0;

            return string.CompareOrdinal(ID, other.ID);
        }

        /// <summary>
        /// Returns a new Job with a new GUID ID that keeps the host, VM, customer, trigger,
        /// schedule, cancellation, follow-up and target agent fields. OperationTime, EnqueueTime,
        /// files, result, preloaded config, concurrency limits, ExclusiveJob, ReplicationHostId and
        /// PriorityTimestamp are not copied; they come from the constructor or type defaults.
        /// Entity is not copied either and is rebuilt on first read from the copied IDs.
        /// </summary>
        public Job CopyBasicJobDetailsAsNewJobIdForRetryPurposes() {
            // JobType is rebuilt as a new object rather than shared, so changing the copy's type,
            // as ToReplicationJob does, leaves this job untouched.
            Job jobRetryInfo = new Job {
                ID = Guid.NewGuid().ToString(),
                HostId = this.HostId,
                HostName = this.HostName,
                HostLabel = this.HostLabel,
                ClusterId = this.ClusterId,
                VirtualMachineSystemId = this.VirtualMachineSystemId,
                VirtualMachineDbId = this.VirtualMachineDbId,
                VmName = this.VmName,
                Cancelled = this.Cancelled,
                JobType = new JobType {
                    OperationType = this.JobType.OperationType,
                    SubOperationType = this.JobType.SubOperationType,
                    Remote = this.JobType.Remote
                },
                JobFollowUpBehavior = this.JobFollowUpBehavior,
                HostType = HostType,
                TriggerType = this.TriggerType,
                ScheduledTime =  this.ScheduledTime,
                CustomerId =  this.CustomerId,
                CustomerDisplayName = this.CustomerDisplayName,
                CustomerUsername = this.CustomerUsername,
                PostponedReason = this.PostponedReason,
                TargetBackupAgent = this.TargetBackupAgent
            };

            // Only BackupParameters, OffsiteCopyParameters and InstantBootParameters are copied,
            // each into a new object. Any other parameter type, or null, leaves the copy with the
            // plain BaseOperationParameters set by the constructor.
            if (this.OperationParameters != null) {
                if (this.OperationParameters is BackupParameters) {
                    var backupParam = this.OperationParameters as BackupParameters;
                    // Only these three properties are carried over; any other property keeps what
                    // a new BackupParameters starts with.
                    jobRetryInfo.OperationParameters = new BackupParameters {
                        BackupLocationOverride = backupParam.BackupLocationOverride,
                        ResetCorruptionDetail = backupParam.ResetCorruptionDetail,
                        CdpBackupTriggerType = backupParam.CdpBackupTriggerType
                    };
                } else if (this.OperationParameters is OffsiteCopyParameters) {
                    var offsiteCopyParam = this.OperationParameters as OffsiteCopyParameters;
                    // As with backups, only the location override, corruption reset flag and pool
                    // ID are carried over.
                    jobRetryInfo.OperationParameters = new OffsiteCopyParameters {
                        OffsiteLocationOverride = offsiteCopyParam.OffsiteLocationOverride,
                        ResetCorruptionDetail = offsiteCopyParam.ResetCorruptionDetail,
                        OffsiteBackupLocationPoolId = offsiteCopyParam.OffsiteBackupLocationPoolId
                    };
                } else if (this.OperationParameters is InstantBootParameters) {
                    var instaBootParam = this.OperationParameters as InstantBootParameters;
                    // The copy repeats the original's restore source, version time, target host
                    // and datastore, iSCSI settings, session, decryption settings and overwrite
                    // and checksum options.
                    jobRetryInfo.OperationParameters = new InstantBootParameters {
                        CustomerId = instaBootParam.CustomerId,
                        IsPrimary = instaBootParam.IsPrimary,
                        BackupVersionFormat = instaBootParam.BackupVersionFormat,
                        ClusterId = instaBootParam.ClusterId,
                        SandboxRestore = instaBootParam.SandboxRestore,
                        RestoreFromLocation = instaBootParam.RestoreFromLocation,
                        NewRestoreVmName = instaBootParam.NewRestoreVmName,
                        VersionTime = instaBootParam.VersionTime,
                        DecryptionKey = instaBootParam.DecryptionKey,
                        RestoreToHost = instaBootParam.RestoreToHost,
                        LoadDecryptionKeyFromConfig = instaBootParam.LoadDecryptionKeyFromConfig,
                        OldRestoreVmName = instaBootParam.OldRestoreVmName,
                        OldVmSystemGuid = instaBootParam.OldVmSystemGuid,
                        DisableNicCard = instaBootParam.DisableNicCard,
                        DataStoreName = instaBootParam.DataStoreName,
                        FreeSpaceOverride = instaBootParam.FreeSpaceOverride,
                        ISCSIPort = instaBootParam.ISCSIPort,
                        ISCSIiqn = instaBootParam.ISCSIiqn,
                        InstantBootSessionId = instaBootParam.InstantBootSessionId,
                        InstantBootType = instaBootParam.InstantBootType,
                        MainRestorePath = instaBootParam.MainRestorePath,
                        Overwrite = instaBootParam.Overwrite,
                        RestoreWithChecksumVerifications = instaBootParam.RestoreWithChecksumVerifications,
                        VhdRestorePath = instaBootParam.VhdRestorePath
                    };
                }
            }

            return jobRetryInfo;
        }

        /// <summary>
        /// Projects the listing fields into a SlimJob. A null JobType or OperationResult yields
        /// Unknown or None instead of throwing, and TargetBackupAgent is reported as
        /// RunningOnBackupAgentId.
        /// </summary>
        public SlimJob ToSlim() {
            return new SlimJob {
                ID = this.ID,
                ClusterId = this.ClusterId,
                HostId = this.HostId,
                HostLabel = this.HostLabel,
                HostName = this.HostName,
                HostType = this.HostType,
                JobOperationType = this.JobType?.OperationType ?? JobOperationType.Unknown,
                JobSubOperationType = this.JobType?.SubOperationType ?? JobSubOperationType.None,
                OperationResult = this.OperationResult?.JobResult ?? BaseResult.Unknown,
                VirtualMachineSystemId = this.VirtualMachineSystemId,
                VirtualMachineDbId = this.VirtualMachineDbId,
                VmName = this.VmName,
                Cancelled = this.Cancelled,
                CustomerDisplayName = this.CustomerDisplayName,
                TriggerType = this.TriggerType,
                RunningOnBackupAgentId = this.TargetBackupAgent,
                EnqueueTime = this.EnqueueTime
            };
        }

        /// <summary>
        /// Derives a replication job from a backup job: a retry-style copy with a new ID whose
        /// JobType becomes Replication, with SubOperationType None and Remote false from the
        /// JobType defaults.
        /// </summary>
        public Job ToReplicationJob() {
            Job replicationJob = CopyBasicJobDetailsAsNewJobIdForRetryPurposes();

            replicationJob.JobType = new JobType {
                OperationType = JobOperationType.Replication
            };

            // This check runs after the copy is built, so a result that is not a
            // BackupOperationResult, including null, throws NotSupportedException and the copy is
            // discarded.
            if (!(this.OperationResult is BackupOperationResult result))
                throw new NotSupportedException("ToReplicationJob only supported for BackupOperations");

            // A BackupRetrospective is cloned; any other retrospective, including null, is shared
            // by reference with this job.
            if (!(this.OperationRetrospective is BackupRetrospective retrospective))
                replicationJob.OperationRetrospective = this.OperationRetrospective;
            else
                replicationJob.OperationRetrospective = retrospective.Clone();
                
            replicationJob.OperationResult = result.Clone();
            // The clone's overall JobResult is replaced by the backup's ReplicationResult.
            // HasWarnings is then overwritten: true only when that result is Aborted, false
            // otherwise, whatever the clone carried.
            replicationJob.OperationResult.JobResult = result.ReplicationResult;
            replicationJob.OperationResult.HasWarnings = result.ReplicationResult == BaseResult.Aborted;

            return replicationJob;
        }

        /// <summary>
        /// Stamps the current UTC time, replacing any earlier value.
        /// </summary>
        public void SetPriorityTimestamp() {
            PriorityTimestamp = DateTime.UtcNow;
        }

    }

}
