/*
 * Describes one virtual machine: where it runs, and, for backup, first offsite copy, second
 * offsite copy and verification, the latest job id, result, times, locations, sizes and durations.
 * Every serialized member is a plain auto-property. The only logic is a constructor that fills
 * defaults and a static converter between two TemplateAppliedStatus enums. The constructor seeds
 * the settings summary from a freshly built VirtualMachineBackupSettings and routes its template
 * status through that converter, so construction throws if that default status has no mapping. The
 * using alias makes a bare TemplateAppliedStatus mean the WelleRix enum, so the configuration enum
 * is always written fully qualified.
 */
using System;
using System.Collections.Generic;
using TemplateAppliedStatus = WelleRix.Contracts.Dto.Enums.Common.TemplateAppliedStatus;
using Lannoto.Contracts.Data.SandboxRestore;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// The DataMember properties form the wire shape. The data contract serializer does not run
    /// constructors when it deserializes, so the constructor's defaults apply only to instances
    /// created with new, and members absent from the data arrive as null, false or 0.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class VirtualMachineSummary
    {
        /// <summary>
        /// ClusterId and HostId locate the host. HostType, operating system, name, label and
        /// address describe that host alongside the machine record.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ClusterId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string HostId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public HostType HostType { get; set; }

        [System.Runtime.Serialization.DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string HostName { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string HostLabel { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        /// VirtualMachineId and VirtualMachineSystemId are two separate identifiers carried side by
        /// side; nothing here links them or checks one against the other.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string VirtualMachineId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string VirtualMachineSystemId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// The LastBackup group holds job id, result, time, location, sizes and duration. Unset
        /// times stay null and unset Int64 values stay 0, so these fields alone cannot tell a
        /// reported 0 from a value that was never set.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string LastBackupJobId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public BaseResult LastBackupResult { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastBackupTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string LastBackupLocation { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? NextBackupTime { get; set; }

        /// <summary>
        /// Int64 lets totals above Int32.MaxValue (2147483647) fit; this type fixes no unit.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public Int64 TotalBackupSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupOriginalTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupProcessedTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupDuration { get; set; }

        /// <summary>
        /// The constructor does not create this LastOperationInfo, so it stays null unless
        /// assigned.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public LastOperationInfo LastBackupInfo { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupTotalVmSourceSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupTotalLatestSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public bool LastBackupIsInterim { get; set; }

        /// <summary>
        /// The LastAttemptedBackup group repeats the time, location, transfer sizes, duration and
        /// size totals of the LastBackup group as a separate set, so the two sets can describe
        /// different runs. It has no job id or result of its own.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public DateTime? LastAttemptedBackupTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string LastAttemptedBackupLocation { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupOriginalTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupProcessedTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupDuration { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupTotalVmSourceSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupTotalLatestSize { get; set; }

        /// <summary>
        /// The LastOffsiteCopy group follows the backup group's layout for the first offsite copy.
        /// It adds its own info object, attempted set, warnings flag and schedule time.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string LastOffsiteCopyJobId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public BaseResult LastOffsiteCopyResult { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastOffsiteCopyTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string LastOffsiteCopyLocation { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastOffsiteCopyTotalVmSourceSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastOffsiteCopyTotalLatestSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? NextOffsiteCopyTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 TotalOffsiteCopySize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastOffsiteCopyOriginalTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastOffsiteCopyProcessedTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastOffsiteCopyDuration { get; set; }

        [System.Runtime.Serialization.DataMember]
        public LastOperationInfo LastOffsiteCopyInfo { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastAttemptedOffsiteCopyTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string LastAttemptedOffsiteCopyLocation { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedOffsiteCopyOriginalTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedOffsiteCopyProcessedTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedOffsiteCopyDuration { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedOffsiteCopyTotalVmSourceSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedOffsiteCopyTotalLatestSize { get; set; }

        /// <summary>
        /// A warning state is kept for each operation as a separate boolean beside its BaseResult:
        /// LastBackupHasWarnings, LastOffsiteHasWarnings and LastSecondOffsiteHasWarnings.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool LastOffsiteHasWarnings { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastOffsiteCopyScheduleTime { get; set; }

        /// <summary>
        /// The LastSecondOffsiteCopy group mirrors the first offsite group member for member, for
        /// the second offsite copy.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string LastSecondOffsiteCopyJobId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public BaseResult LastSecondOffsiteCopyResult { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastSecondOffsiteCopyTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string LastSecondOffsiteCopyLocation { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastSecondOffsiteCopyTotalVmSourceSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastSecondOffsiteCopyTotalLatestSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 TotalSecondOffsiteCopySize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastSecondOffsiteCopyOriginalTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastSecondOffsiteCopyProcessedTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastSecondOffsiteCopyDuration { get; set; }

        [System.Runtime.Serialization.DataMember]
        public LastOperationInfo LastSecondOffsiteCopyInfo { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastAttemptedSecondOffsiteCopyTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string LastAttemptedSecondOffsiteCopyLocation { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedSecondOffsiteCopyOriginalTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedSecondOffsiteCopyProcessedTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedSecondOffsiteCopyDuration { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedSecondOffsiteCopyTotalVmSourceSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedSecondOffsiteCopyTotalLatestSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public bool LastSecondOffsiteHasWarnings { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastSecondOffsiteCopyScheduleTime { get; set; }

        /// <summary>
        /// There is one pool id for each of the two offsite groups; both stay null until set.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string FirstOffsiteBackupLocationPoolId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string SecondOffsiteBackupLocationPoolId { get; set; }

        /// <summary>
        /// These are independent booleans that default to false; this class sets none of them and
        /// checks no combination of them.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool Configured { get; set; }

        [System.Runtime.Serialization.DataMember]
        public bool MarkedForDeletion { get; set; }

        [System.Runtime.Serialization.DataMember]
        public bool LastBackupHasWarnings { get; set; }

        [System.Runtime.Serialization.DataMember]
        public bool HostRemoved { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastBackupScheduleTime { get; set; }


        /// <summary>
        /// The verification group records job id, result, SandboxRestoreType and time for the last
        /// verification, type and time for the last attempted one, and scheduled and next times. An
        /// unset SandboxRestoreType takes its enum's zero value.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string LastVerificationJobId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public BaseResult LastVerificationResult { get; set; }

        [System.Runtime.Serialization.DataMember]
        public SandboxRestoreType LastVerificationType { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastVerificationTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public SandboxRestoreType LastAttemptedVerificationType { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastAttemptedVerificationTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastVerificationScheduleTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? NextVerificationTime { get; set; }

        /// <summary>
        /// This is null when no expiry was set; a same-named property appears alone in
        /// VirtualMachineSummaryImmutableAtRisk.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public DateTime? ImmutableExpiryDate { get; set; }

        /// <summary>
        /// The constructor creates all three nested summaries, so instances made with new never
        /// start with them null; deserialized instances hold whatever the data contains.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public BackupSettingsSummary BackupSettingsSummary { get; set; }

        [System.Runtime.Serialization.DataMember]
        public BackupScheduleSummary BackupScheduleSummary { get; set; }

        [System.Runtime.Serialization.DataMember]
        public BackupLocationsSummary BackupLocationsSummary { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string LicenseId { get; set; }

        /// <summary>
        /// Sets defaults in order: first the host type, then the settings summary copied member by
        /// member from a new VirtualMachineBackupSettings, then empty locations and schedule
        /// summaries.
        /// </summary>
        public VirtualMachineSummary()
        {
            // Sets HyperV explicitly rather than leaving the HostType enum at its default value.
            HostType = HostType.HyperV;

            // This temporary settings object only supplies default values; it is read but never
            // stored on this instance.
            Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings virtualMachineBackupSettings =
                new Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings();
            // Most members are copied one to one. CmcConfigurationTemplateStatus is converted
            // between enum types, and ExcludedVirtualDiskList gets a new empty list rather than a
            // value from the settings object, so the summary never shares that list with it.
            BackupSettingsSummary = new BackupSettingsSummary
            {
                BackupIsos = virtualMachineBackupSettings.BackupIsos,
                FailOnIsos = virtualMachineBackupSettings.FailOnIsos,
                RetentionDays = virtualMachineBackupSettings.RetentionDays,
                ReverseDelta = virtualMachineBackupSettings.ReverseDelta,
                ReverseDeltaResetCount = virtualMachineBackupSettings.ReverseDeltaResetCount,
                SecondaryRetentionDays = virtualMachineBackupSettings.SecondaryRetentionDays,
                SkipVss = virtualMachineBackupSettings.SkipVss,
                TruncateLogs = virtualMachineBackupSettings.TruncateLogs,
                VssAgentStatus = virtualMachineBackupSettings.VssAgentStatus,
                UseCompression = virtualMachineBackupSettings.UseCompression,
                UseEncryption = virtualMachineBackupSettings.UseEncryption,
                CbtEnabled = virtualMachineBackupSettings.CbtEnabled,
                AutoEnableCbt = virtualMachineBackupSettings.AutoEnableCbt,
                BackupVersionFormat = virtualMachineBackupSettings.BackupVersionFormat,
                DedupEnabled = virtualMachineBackupSettings.DedupEnabled,
                CmcConfigurationTemplateStatus =
                    ToCmcConfigurationTemplateStatus(virtualMachineBackupSettings.CmcConfigurationTemplateStatus),
                CmcConfigurationTemplateVersionGuid = virtualMachineBackupSettings.CmcConfigurationTemplateVersionGuid,
                DataVerificationEnabled = virtualMachineBackupSettings.DataVerificationEnabled,
                CdpEnabled = virtualMachineBackupSettings.CdpEnabled,
                CdpAppConsistency = virtualMachineBackupSettings.CdpAppConsistency,
                CdpFrequency = virtualMachineBackupSettings.CdpFrequency,
                GfsArchivalPolicy = virtualMachineBackupSettings.GfsArchivalPolicy,
                GfsArchiveWeekly = virtualMachineBackupSettings.GfsArchiveWeekly,
                GfsArchiveMonthly = virtualMachineBackupSettings.GfsArchiveMonthly,
                GfsArchiveYearly = virtualMachineBackupSettings.GfsArchiveYearly,
                ExcludedVirtualDiskList = new List<string>(),
                ReplicationEnabled = virtualMachineBackupSettings.ReplicationEnabled,
                ReplicationActive = virtualMachineBackupSettings.ReplicationActive,

            };
            // Empty location and schedule summaries mean a new instance can have their members set
            // without a null check.
            BackupLocationsSummary = new BackupLocationsSummary();
            BackupScheduleSummary = new BackupScheduleSummary();
        }

        /// <summary>
        /// Converts the configuration enum to the WelleRix enum by matching members by name, case
        /// by case, so differing numeric values between the two enums do not matter. For example,
        /// OverriddenByManualProductChanges in returns OverriddenByManualProductChanges out.
        /// </summary>
        public static TemplateAppliedStatus ToCmcConfigurationTemplateStatus(
            Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus templateAppliedStatus)
        {
            // Nine members are mapped. A member added to the configuration enum without a matching
            // case here makes that value throw.
            switch (templateAppliedStatus)
            {
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.Unknown:
                    return TemplateAppliedStatus.Unknown;
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.Applied:
                    return TemplateAppliedStatus.Applied;
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.OverriddenByManualProductChanges:
                    return TemplateAppliedStatus.OverriddenByManualProductChanges;
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.ErrorApplying:
                    return TemplateAppliedStatus.ErrorApplying;
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.CannotApplyDueToStartFromScratch:
                    return TemplateAppliedStatus.CannotApplyDueToStartFromScratch;
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.EncryptionRequired:
                    return TemplateAppliedStatus.EncryptionRequired;
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.LicenseIssue:
                    return TemplateAppliedStatus.LicenseIssue;
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.OperationInProgress:
                    return TemplateAppliedStatus.OperationInProgress;
                case Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.CdpNotSupported:
                    return TemplateAppliedStatus.CdpNotSupported;
                // Any other value, such as an unlisted member or an integer cast to the enum,
                // throws NotSupportedException with a message built from the value's name or
                // number, for example "42 is not supported".
                default:
                    throw new NotSupportedException(String.Format("{0} is not supported", templateAppliedStatus));
            }
        }
    }
}
