/*
 * Converts the product's internal virtual machine records and backup settings into REST transfer
 * objects and a stored settings object. Every method is static and builds a fresh result from its
 * arguments alone, so calls need no set order. Dates become invariant "yyyy-MM-dd-HH-mm-ss"
 * strings and enums become their member names. The restore-details mapping is the one method here
 * that throws: it walks each backup version, rejects any that BackupVersionFormatMapper does not
 * report as the latest format, and rewrites the input version timestamps in place while recording
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Mappers.BackupData;

namespace Lannoto.Contracts.Mappers.Rest
{
    using VirtualMachine = Lannoto.Contracts.Dto.Rest.VirtualMachine;

    /// <summary>
    /// The alias above makes VirtualMachine mean the Dto.Rest type everywhere in this class.
    /// </summary>
    public static class VirtualMachineMapper
    {
        /// <summary>
        /// Maps a local VirtualMachineSummary into the Dto.Rest VirtualMachine type
        /// </summary>
        public static VirtualMachine Map(VirtualMachineSummary virtualMachineSummary)
        {
            // Nullable times pass through the ?. operator, so a missing last or next run gives a
            // null string rather than a formatted default; a set time of 14:05:09 ends in
            // "-14-05-09" after the date part. Processed sizes land in the Compressed fields and
            // original sizes in the Uncompressed ones, and ClusterId fills LannotoHypervisorRef.
            return new VirtualMachine
            {
                LannotoVirtualMachineRef = virtualMachineSummary.VirtualMachineId,
                LannotoHypervisorRef = virtualMachineSummary.ClusterId,
                HypervisorVirtualMachineUuid = virtualMachineSummary.VirtualMachineSystemId,
                HypervisorType = virtualMachineSummary.HostType.ToString(),
                VirtualMachineName = virtualMachineSummary.VirtualMachineName,
                Configured = virtualMachineSummary.Configured,
                HostAddress = virtualMachineSummary.HostAddress,
                HostName = virtualMachineSummary.HostName,
                LastBackupDuration = virtualMachineSummary.LastBackupDuration,
                LastBackupResult = virtualMachineSummary.LastBackupResult.ToString(),
                LastBackupTime = virtualMachineSummary.LastBackupTime?.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                LastOffsiteCopyDuration = virtualMachineSummary.LastOffsiteCopyDuration,
                LastOffsiteCopyResult = virtualMachineSummary.LastOffsiteCopyResult.ToString(),
                LastOffsiteCopyTime = virtualMachineSummary.LastOffsiteCopyTime?.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                NextBackupTime = virtualMachineSummary.NextBackupTime?.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                NextOffsiteCopyTime = virtualMachineSummary.NextOffsiteCopyTime?.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                LastBackupTransferSizeCompressed = virtualMachineSummary.LastBackupProcessedTransferSize,
                LastBackupTransferSizeUncompressed = virtualMachineSummary.LastBackupOriginalTransferSize,
                TotalBackupSizeCompressed = virtualMachineSummary.TotalBackupSize,
                LastOffsiteCopyTransferSizeCompressed = virtualMachineSummary.LastOffsiteCopyProcessedTransferSize,
                LastOffsiteCopyTransferSizeUncompressed = virtualMachineSummary.LastOffsiteCopyOriginalTransferSize,
                TotalOffsiteCopySizeCompressed = virtualMachineSummary.TotalOffsiteCopySize,
            };
        }

        /// <summary>
        /// Only part of the settings is carried over: TruncateLogs and the CDP and GFS values are
        /// not set by this method, and ReverseDeltaResetCount is written to ReverseDelta.
        /// </summary>
        public static Data.Rest.VmBackupSettingsData MapBackupSettings(Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings vmBackupSettings)
        {
            // ApplicationConsistent and ExcludeIsos are stored inverted, as SkipVss and
            // BackupIsos; keep the negation when mapping back.
            return new Data.Rest.VmBackupSettingsData
            {
                EnableCbt = vmBackupSettings.CbtEnabled,
                ApplicationConsistent = !vmBackupSettings.SkipVss,
                BackupLocationRetentionPolicyInDays = vmBackupSettings.RetentionDays,
                ExcludeIsos = !vmBackupSettings.BackupIsos,
                OffsiteLocationRetentionPolicyInDays = vmBackupSettings.SecondaryRetentionDays,
                ReverseDelta = vmBackupSettings.ReverseDeltaResetCount,
                UseCompression = vmBackupSettings.UseCompression,
                UseEncryption = vmBackupSettings.UseEncryption,
                DedupEnabled = vmBackupSettings.DedupEnabled
            };
        }

        /// <summary>
        /// Copies settings field for field with no inversion, unlike MapBackupSettings, so SkipVss
        /// and BackupIsos keep their stored meaning. VssAgentStatus is converted by a cast on its
        /// numeric value, so both status definitions must keep matching numbers or the status
        /// changes without error.
        /// </summary>
        public static VirtualMachineBackupSettingsDei MapBackupSettingsToDei(Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings vmBackupSettings)
        {
            return new VirtualMachineBackupSettingsDei
            {
                ReverseDeltaResetCount = vmBackupSettings.ReverseDeltaResetCount,
                UseCompression = vmBackupSettings.UseCompression,
                UseEncryption = vmBackupSettings.UseEncryption,
                BackupIsos = vmBackupSettings.BackupIsos,
                SkipVss = vmBackupSettings.SkipVss,
                TruncateLogs = vmBackupSettings.TruncateLogs,
                VssAgentStatus = (Data.Config.VssAgentStatus)vmBackupSettings.VssAgentStatus,
                CbtEnabled = vmBackupSettings.CbtEnabled,
                AutoEnableCbt = vmBackupSettings.AutoEnableCbt,
                BackupVersionFormat = vmBackupSettings.BackupVersionFormat,
                DedupEnabled = vmBackupSettings.DedupEnabled,
                DataVerificationEnabled = vmBackupSettings.DataVerificationEnabled,
                LastAttemptedTemplateAssignmentDate = vmBackupSettings.LastAttemptedTemplateAssignmentDate,
                CmcConfigurationTemplateStatus = vmBackupSettings.CmcConfigurationTemplateStatus,
                CmcConfigurationTemplateVersionGuid = vmBackupSettings.CmcConfigurationTemplateVersionGuid,
                //CDP and GFS
                CdpEnabled = vmBackupSettings.CdpEnabled,
                CdpFrequency = vmBackupSettings.CdpFrequency,
                CdpAppConsistency = vmBackupSettings.CdpAppConsistency,
                GfsArchivalPolicy = vmBackupSettings.GfsArchivalPolicy,
                GfsArchiveWeekly = vmBackupSettings.GfsArchiveWeekly,
                GfsArchiveMonthly = vmBackupSettings.GfsArchiveMonthly,
                GfsArchiveYearly = vmBackupSettings.GfsArchiveYearly
            };
        }

        /// <summary>
        /// Keeps the same ClusterId, VirtualMachineId and VirtualMachineSystemId mapping that Map
        /// uses, plus the host name, and nothing else.
        /// </summary>
        public static VirtualMachineIdentificationDetails MapIdentificationDetails(VirtualMachineSummary virtualMachineSummary)
        {
            return new VirtualMachineIdentificationDetails
            {
                LannotoHypervisorRef = virtualMachineSummary.ClusterId,
                LannotoVirtualMachineRef = virtualMachineSummary.VirtualMachineId,
                HypervisorVirtualMachineUuid = virtualMachineSummary.VirtualMachineSystemId,
                HostName = virtualMachineSummary.HostName,
            };
        }

        // Maps a VirtualMachineRestoreDetails to the Rest equivalent
        // Note: Throws if the backup format is not supported
        public static VirtualMachineRestoreDetails MapVirtualMachineRestoreDetails(Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails vmRestoreDetails,
                                                                                   string backupLocationId)
        {
            // Here ClusterId is written to LannotoHypervisorName, while Map writes it to
            // LannotoHypervisorRef. Versions and RealmIds start empty and grow by one entry for
            // each backup version in the loop below.
            var restoreDetails = new VirtualMachineRestoreDetails
            {
                LannotoHostId = vmRestoreDetails.HostId,
                LannotoHypervisorName = vmRestoreDetails.ClusterId,
                HypervisorVirtualMachineUuid = vmRestoreDetails.VirtualMachineSystemId,
                HostName = vmRestoreDetails.HostName,
                HypervisorType = vmRestoreDetails.HostType.ToString(),
                VirtualMachineName = vmRestoreDetails.VirtualMachineName,
                LatestBackupResult = vmRestoreDetails.LatestBackupResult.ToString(),
                RestoreStatus = vmRestoreDetails.RestoreStatus.ToString(),
                Versions = new List<string>(),
                BackupFolderPath = vmRestoreDetails.SourcePath,
                BackupLocationId = backupLocationId,
                EcHash = vmRestoreDetails.EcHash,
                RealmIds = new List<Guid>()
            };

            // We take all the backup versions to see which format they're on
            // If at least one is not supported, we use the dedicated exception
            foreach (var version in vmRestoreDetails.VersionDetails)
            {
                // The check runs on each version before any of that version's data is recorded, so
                // one outdated version anywhere fails the whole call.
                if (!BackupVersionFormatMapper.IsLatestBackupVersionFormat(version.VersionFormat))
                {
                    // Versions handled before the failing one have already had their Version
                    // timestamps rewritten in the input object, and the partly built result is
                    // discarded.
                    throw new BackupFormatNotSupportedException(version.VersionFormat);
                }

                // Overwritten on every pass, so the last version's format remains; with no
                // versions it is never set.
                restoreDetails.BackupVersionFormat = version.VersionFormat.ToString();

                // SpecifyKind only relabels the stored value as UTC without shifting the clock
                // time, so the ToLocalTime below treats it as UTC; this also rewrites the
                // timestamp on the caller's version object.
                version.Version = DateTime.SpecifyKind(version.Version, DateTimeKind.Utc);
                // VersionsUtc holds the UTC text and Versions holds the local text, so each
                // version has an entry at the same index in both lists.
                restoreDetails.VersionsUtc.Add(version.Version.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture));

                // Converting from UTC to local time
                version.Version = version.Version.ToLocalTime();
                // With the process at UTC+2, a version stored as 10:30:00 ends in "-10-30-00" in
                // VersionsUtc and "-12-30-00" in Versions; ToLocalTime uses the machine's time
                // zone, so this output depends on where the service runs.
                restoreDetails.Versions.Add(version.Version.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture));

                // Set on each pass with the same value; when VersionDetails is empty, CustomerId
                // is not assigned here.
                restoreDetails.CustomerId = vmRestoreDetails.CustomerId;
                // The same RealmId is appended once per version, so three versions yield three
                // identical entries and no versions yield an empty list.
                restoreDetails.RealmIds.Add(vmRestoreDetails.RealmId);
            }

            // Reached only when every version passed the format check, which includes the case of
            // no versions at all.
            return restoreDetails;
        }
    }
}
