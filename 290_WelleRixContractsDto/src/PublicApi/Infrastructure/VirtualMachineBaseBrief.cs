/*
 * Carries the summary state of one protected virtual machine across an API boundary. It covers
 * identity and host placement, then the latest and next runs of the backup and of a first and
 * second offsite copy, then agent and template health. Each run is described several ways: a
 * nullable DateTime, a preformatted message or size string, a raw long, and separate Has… flags.
 * No field is computed from another, so the producer decides every pair and must keep them
 * consistent. It extends BaseBrief, and the fuller virtual machine contracts build on it.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class VirtualMachineBaseBrief : BaseBrief
    {
        /// <summary>
        /// Several ids follow (entity, agent, cluster, host, system, database) as plain strings,
        /// none of them validated here.
        /// </summary>
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public string AgentId { get; set; }
        [DataMember]
        public string AgentVersion { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        /// <summary>
        /// Host kind as a bare int with no enum attached.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostFriendlyName { get; set; }
        [DataMember]
        public string SystemId { get; set; }
        /// <summary>
        /// Lower-cased copy stored as its own field rather than computed from SystemId, so setting
        /// one does not update the other.
        /// </summary>
        [DataMember]
        public string SystemIdToLower { get; set; }
        [DataMember]
        public string DbId { get; set; }
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// Location flags are independent booleans; nothing here forces HasMultipleOffsiteLocations
        /// to imply HasOffsiteLocation.
        /// </summary>
        [DataMember]
        public bool HasBackupLocation { get; set; }
        [DataMember]
        public bool HasOffsiteLocation { get; set; }
        [DataMember]
        public bool HasMultipleOffsiteLocations { get; set; }
        [DataMember]
        public bool Unconfigured { get; set; }
        [DataMember]
        public string LastBackupJobId { get; set; }
        /// <summary>
        /// Result codes for the last backup and each offsite copy are bare ints, each paired with a
        /// separate warnings flag.
        /// </summary>
        [DataMember]
        public int LastBackupResult { get; set; }
        [DataMember]
        public bool LastBackupHasWarnings { get; set; }
        [DataMember]
        public string LastOffsiteCopyJobId { get; set; }
        [DataMember]
        public int LastOffsiteCopyResult { get; set; }
        [DataMember]
        public bool LastOffsiteCopyHasWarnings { get; set; }
        [DataMember]
        public string LastSecondOffsiteCopyJobId { get; set; }
        [DataMember]
        public int LastSecondOffsiteCopyResult { get; set; }
        [DataMember]
        public bool LastSecondOffsiteCopyHasWarnings { get; set; }
        /// <summary>
        /// Result class and text are strings supplied by the producer and carried through
        /// unchanged.
        /// </summary>
        [DataMember]
        public string LastAttemptedBackupResultClass { get; set; }
        [DataMember]
        public string LastAttemptedBackupResultText { get; set; }
        /// <summary>
        /// Nullable, so a machine with no attempted backup can leave it unset; HasAttemptedBackup
        /// is a separate flag for the same fact.
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedBackupTime { get; set; }
        [DataMember]
        public string LastAttemptedBackupTimeMessage { get; set; }
        /// <summary>
        /// Size and duration come twice: as display strings here and as raw longs below, with no
        /// conversion between them in this class.
        /// </summary>
        [DataMember]
        public string LastAttemptedBackupTransferSize { get; set; }
        [DataMember]
        public string LastAttemptedBackupDuration { get; set; }
        [DataMember]
        public long LastAttemptedBackupTransferSizeRaw { get; set; }
        [DataMember]
        public long LastAttemptedBackupDurationRaw { get; set; }
        /// <summary>
        /// NextBackupTime may be null while HasNextBackupTime is set independently; consumers
        /// should check both.
        /// </summary>
        [DataMember]
        public DateTime? NextBackupTime { get; set; }
        [DataMember]
        public string NextBackupTimeMessage { get; set; }
        /// <summary>
        /// TotalBackupSize is display text; TotalBackupSizeRaw holds the numeric counterpart.
        /// </summary>
        [DataMember]
        public string TotalBackupSize { get; set; }
        [DataMember]
        public long TotalBackupSizeRaw { get; set; }
        /// <summary>
        /// Last success is tracked apart from the last attempt, so a failed latest run can sit
        /// beside an older successful time.
        /// </summary>
        [DataMember]
        public DateTime? LastSuccessfulBackupTime { get; set; }
        [DataMember]
        public bool HasSuccessfulBackup { get; set; }
        [DataMember]
        public bool HasAttemptedBackup { get; set; }
        [DataMember]
        public bool HasNextBackupTime { get; set; }
        /// <summary>
        /// The first offsite copy repeats the backup block field for field: result class and text,
        /// nullable time, message, string and raw size and duration.
        /// </summary>
        [DataMember]
        public string LastAttemptedOffsiteCopyResultClass { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyResultText { get; set; }
        [DataMember]
        public DateTime? LastAttemptedOffsiteCopyTime { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyTimeMessage { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyTransferSize { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyDuration { get; set; }
        [DataMember]
        public long LastAttemptedOffsiteCopyTransferSizeRaw { get; set; }
        [DataMember]
        public long LastAttemptedOffsiteCopyDurationRaw { get; set; }
        /// <summary>
        /// The second offsite copy repeats the same block again under a Second prefix.
        /// </summary>
        [DataMember]
        public string LastAttemptedSecondOffsiteCopyResultClass { get; set; }
        [DataMember]
        public string LastAttemptedSecondOffsiteCopyResultText { get; set; }
        [DataMember]
        public DateTime? LastAttemptedSecondOffsiteCopyTime { get; set; }
        [DataMember]
        public string LastAttemptedSecondOffsiteCopyTimeMessage { get; set; }
        [DataMember]
        public string LastAttemptedSecondOffsiteCopyTransferSize { get; set; }
        [DataMember]
        public string LastAttemptedSecondOffsiteCopyDuration { get; set; }
        [DataMember]
        public long LastAttemptedSecondOffsiteCopyTransferSizeRaw { get; set; }
        [DataMember]
        public long LastAttemptedSecondOffsiteCopyDurationRaw { get; set; }
        /// <summary>
        /// Next-run time and message exist for offsite copies as a whole; there is no separate
        /// next-time field for the second location.
        /// </summary>
        [DataMember]
        public DateTime? NextOffsiteCopyTime { get; set; }
        [DataMember]
        public string NextOffsiteCopyTimeMessage { get; set; }
        [DataMember]
        public string TotalOffsiteCopySize { get; set; }
        [DataMember]
        public long TotalOffsiteCopySizeRaw { get; set; }
        [DataMember]
        public DateTime? LastSuccessfulOffsiteCopyTime { get; set; }
        [DataMember]
        public bool HasSuccessfulOffsiteCopy { get; set; }
        [DataMember]
        public bool HasAttemptedOffsiteCopy { get; set; }
        /// <summary>
        /// Totals and success data for the second location mirror those of the first, with their
        /// own Has… flags.
        /// </summary>
        [DataMember]
        public string TotalSecondOffsiteCopySize { get; set; }
        [DataMember]
        public long TotalSecondOffsiteCopySizeRaw { get; set; }
        [DataMember]
        public DateTime? LastSuccessfulSecondOffsiteCopyTime { get; set; }
        [DataMember]
        public bool HasSuccessfulSecondOffsiteCopy { get; set; }
        [DataMember]
        public bool HasAttemptedSecondOffsiteCopy { get; set; }
        [DataMember]
        public bool HasNextOffsiteCopyTime { get; set; }
        /// <summary>
        /// Agent state is held as independent flags plus a nullable last update time; nothing here
        /// derives one from another.
        /// </summary>
        [DataMember]
        public bool AgentDisconnected { get; set; }
        [DataMember]
        public bool AgentStale { get; set; }
        [DataMember]
        public bool AgentUpdateError { get; set; }
        [DataMember]
        public DateTime? LastAgentUpdate { get; set; }
        /// <summary>
        /// Staleness flags for backup and offsite copy are set by the producer, not computed from
        /// the stored times.
        /// </summary>
        [DataMember]
        public bool BackupStale { get; set; }
        [DataMember]
        public bool OffsiteCopyStale { get; set; }
        /// <summary>
        /// Template version is text while the applied status is a bare int.
        /// </summary>
        [DataMember]
        public string TemplateVersion { get; set; }

        [DataMember]
        public int TemplateAppliedStatus { get; set; }
        /// <summary>
        /// Nested summary object that may be null when not filled.
        /// </summary>
        [DataMember]
        public OffsiteCopySummary OffsiteCopySummary { get; set; }
        /// <summary>
        /// Pool ids for the first and second offsite locations, as plain strings.
        /// </summary>
        [DataMember]
        public string FirstOffsiteLocationPoolId { get; set; }
        [DataMember]
        public string SecondOffsiteLocationPoolId { get; set; }
    }
}
