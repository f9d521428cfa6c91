/*
 * Flat data contract summarising one virtual machine, covering its owning entity, licence and SMA
 * state, agent and host identity, and the state of its backups, first off-site copies and second
 * off-site copies. Each of those three activities has a last result code with a warnings flag. It
 * also has a last attempted result class, text, time and time message, a last successful time, and
 * has-flags.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.SupportApi.Workload
{
    [DataContract]
    public class VirtualMachineBrief
    {
        [DataMember]
        public string EntityDisplayName { get; set; }
        [DataMember]
        public string FullyQualifiedName { get; set; }
        /// <summary>
        /// The edition is carried both as an int code and as its display name; this type does not
        /// map one to the other.
        /// </summary>
        [DataMember]
        public int LicenseEdition { get; set; }
        [DataMember]
        public string LicenseEditionName { get; set; }
        /// <summary>
        /// Nullable, so the SMA flag and expiry date can be unknown rather than false or MinValue.
        /// </summary>
        [DataMember]
        public bool? SmaActive { get; set; }
        [DataMember]
        public DateTime? SmaExpiryDate { get; set; }
        /// <summary>
        /// Plain int; nothing here clamps it, so its range depends on the producer.
        /// </summary>
        [DataMember]
        public int TrialDaysLeft { get; set; }
        /// <summary>
        /// Spla and Spla2 are nullable bools, so each can be true, false or absent.
        /// </summary>
        [DataMember]
        public bool? Spla { get; set; }
        [DataMember]
        public bool? Spla2 { get; set; }
        [DataMember]
        public string AgentName { get; set; }
        [DataMember]
        public string AgentFriendlyName { get; set; }
        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }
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
        /// Host type is a plain int code, unlike VirtualMachineType, which is an enum.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostFriendlyName { get; set; }
        [DataMember]
        public string SystemId { get; set; }
        [DataMember]
        public string DbId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public bool HasBackupLocation { get; set; }
        [DataMember]
        public bool HasOffsiteLocation { get; set; }
        [DataMember]
        public bool HasMultipleOffsiteLocations { get; set; }
        [DataMember]
        public bool Unconfigured { get; set; }
        /// <summary>
        /// Result fields are plain int codes, each paired with a bool telling whether that run had
        /// warnings.
        /// </summary>
        [DataMember]
        public int LastBackupResult { get; set; }
        [DataMember]
        public bool LastBackupHasWarnings { get; set; }
        [DataMember]
        public int LastOffsiteCopyResult { get; set; }
        [DataMember]
        public bool LastOffsiteCopyHasWarnings { get; set; }
        [DataMember]
        public int LastSecondOffsiteCopyResult { get; set; }
        [DataMember]
        public bool LastSecondOffsiteCopyHasWarnings { get; set; }
        /// <summary>
        /// Result class and text are free strings, and each time below has a matching message
        /// string, so the producer decides how they read.
        /// </summary>
        [DataMember]
        public string LastAttemptedBackupResultClass { get; set; }
        [DataMember]
        public string LastAttemptedBackupResultText { get; set; }
        [DataMember]
        public DateTime? LastAttemptedBackupTime { get; set; }
        [DataMember]
        public string LastAttemptedBackupTimeMessage { get; set; }
        [DataMember]
        public DateTime? NextBackupTime { get; set; }
        [DataMember]
        public string NextBackupTimeMessage { get; set; }
        [DataMember]
        public DateTime? LastSuccessfulBackupTime { get; set; }
        /// <summary>
        /// These Has flags sit beside the nullable times but are separate fields; this type does
        /// not derive one from the other.
        /// </summary>
        [DataMember]
        public bool HasSuccessfulBackup { get; set; }
        [DataMember]
        public bool HasAttemptedBackup { get; set; }
        [DataMember]
        public bool HasNextBackupTime { get; set; }
        /// <summary>
        /// The off-site copy fields repeat the backup pattern: attempted result class, text, time
        /// and message, then next time, last success and has-flags.
        /// </summary>
        [DataMember]
        public string LastAttemptedOffsiteCopyResultClass { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyResultText { get; set; }
        [DataMember]
        public DateTime? LastAttemptedOffsiteCopyTime { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyTimeMessage { get; set; }
        /// <summary>
        /// The second off-site copy follows the same pattern, with its own attempted, successful
        /// and has fields.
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
        public DateTime? NextOffsiteCopyTime { get; set; }
        [DataMember]
        public string NextOffsiteCopyTimeMessage { get; set; }
        [DataMember]
        public DateTime? LastSuccessfulOffsiteCopyTime { get; set; }
        [DataMember]
        public bool HasSuccessfulOffsiteCopy { get; set; }
        [DataMember]
        public bool HasAttemptedOffsiteCopy { get; set; }
        [DataMember]
        public DateTime? LastSuccessfulSecondOffsiteCopyTime { get; set; }
        [DataMember]
        public bool HasSuccessfulSecondOffsiteCopy { get; set; }
        [DataMember]
        public bool HasAttemptedSecondOffsiteCopy { get; set; }
        [DataMember]
        public bool HasNextOffsiteCopyTime { get; set; }
        /// <summary>
        /// Agent health is three independent flags plus the nullable time of the last agent update.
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
        /// Staleness is tracked separately for backups and off-site copies.
        /// </summary>
        [DataMember]
        public bool BackupStale { get; set; }
        [DataMember]
        public bool OffsiteCopyStale { get; set; }
        [DataMember]
        public bool CdpEnabled { get; set; }
    }
}
