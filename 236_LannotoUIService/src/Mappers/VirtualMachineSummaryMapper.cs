/*
 * Turns backup-service records into the flat DTOs the UI shows: a VM's backup settings, the host
 * or cluster it sits on, and a grid row for the VM. Every method is static and builds one new
 * object from its arguments, so there is no shared state and no order in which they must be
 * called. Display strings come from Utilities, from resource lookups and from JobMapper. Raw
 * numbers are copied next to the formatted text. MapVirtualMachine has two overloads: one reads a
 * VirtualMachineSummary with run history, the other reads a VirtualMachine plus subscription
 * dictionaries.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.UI.Service.Mappers
{
    /// <summary>
    /// Holds only pure mapping helpers. Null checks are done per field, so the preconditions differ
    /// from method to method.
    /// </summary>
    public static class VirtualMachineSummaryMapper
    {
        /// <summary>
        /// Copies the summary's host and VM identity plus every flag in BackupSettingsSummary.
        /// BackupSettingsSummary is read without a null check here, so it must be set. If HostName
        /// is "hv01" and HostLabel is "Prod", HostDescription becomes "hv01 (Prod)". If HostName is
        /// empty, it is just "Prod".
        /// </summary>
        public static BackupSettingsBrief MapVmBackupSettings(VirtualMachineSummary virtualMachineSummary)
        {
            // VirtualMachineType is sent as the enum member's name, not its number, and
            // Enum.GetName gives null for a value that is not defined. The VSS tag and description
            // are resource keys built by adding the status enum's member name to a fixed prefix,
            // so each status member needs matching resource entries.
            var result = new BackupSettingsBrief
            {
                ClusterId = virtualMachineSummary.ClusterId,
                HostId = virtualMachineSummary.HostId,
                HostType = (int)virtualMachineSummary.HostType,
                HostDescription = string.IsNullOrEmpty(virtualMachineSummary.HostName) ? virtualMachineSummary.HostLabel : $"{virtualMachineSummary.HostName} ({virtualMachineSummary.HostLabel})",
                HostAddress = virtualMachineSummary.HostAddress,
                VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId,
                VirtualMachineId = virtualMachineSummary.VirtualMachineId,
                VirtualMachineType = Enum.GetName(typeof(VirtualMachineType), virtualMachineSummary.VirtualMachineType),
                VirtualMachineName = virtualMachineSummary.VirtualMachineName,
                UseCompression = virtualMachineSummary.BackupSettingsSummary.UseCompression,
                UseEncryption = virtualMachineSummary.BackupSettingsSummary.UseEncryption,
                BackupIsos = virtualMachineSummary.BackupSettingsSummary.BackupIsos,
                SkipVss = virtualMachineSummary.BackupSettingsSummary.SkipVss,
                TruncateLogs = virtualMachineSummary.BackupSettingsSummary.TruncateLogs,
                VssAgentStatus = (int)virtualMachineSummary.BackupSettingsSummary.VssAgentStatus,
                VssAgentStatusTag = Utilities.GetResource(typeof(Resources.Strings.UiStrings), $"str_VssAgentStatus_Tag_{Enum.GetName(typeof(VssAgentStatus), virtualMachineSummary.BackupSettingsSummary.VssAgentStatus)}"),
                VssAgentStatusDescription = Utilities.GetResource(typeof(Resources.Strings.UiStrings), $"str_VssAgentStatus_Description_{Enum.GetName(typeof(VssAgentStatus), virtualMachineSummary.BackupSettingsSummary.VssAgentStatus)}"),
                ReverseDelta = virtualMachineSummary.BackupSettingsSummary.ReverseDelta,
                ReverseDeltaResetCount = virtualMachineSummary.BackupSettingsSummary.ReverseDeltaResetCount,
                FailOnIsos = virtualMachineSummary.BackupSettingsSummary.FailOnIsos,
                RetentionDays = virtualMachineSummary.BackupSettingsSummary.RetentionDays,
                RetentionDaysLabel = Utilities.FormatRetentionLabel(virtualMachineSummary.BackupSettingsSummary.RetentionDays),
                SecondaryRetentionDays = virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays,
                SecondaryRetentionDaysLabel = Utilities.FormatRetentionLabel(virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays),
                ExcludedVirtualDiskList = virtualMachineSummary.BackupSettingsSummary.ExcludedVirtualDiskList,
                CbtEnabled = virtualMachineSummary.BackupSettingsSummary.CbtEnabled,
                AutoEnableCbt = virtualMachineSummary.BackupSettingsSummary.AutoEnableCbt
            };

            // Both retention day counts go out twice: once as the raw number and once as a label
            // from Utilities.FormatRetentionLabel.
            return result;
        }

        /// <summary>
        /// Builds the host brief. ClusterName falls back in order: the cluster's name if a cluster
        /// is given and its name is not empty, otherwise HostLabel if it is not empty, otherwise
        /// HostName. Example: cluster null, HostLabel "", HostName "hv01" gives ClusterName "hv01".
        /// ClusterType is 0 when no cluster is passed.
        /// </summary>
        public static SummaryHostBrief MapHost(VirtualMachineSummary virtualMachineSummary, HostCluster cluster)
        {
            // HostLabel uses the same label-or-name fallback, so a host without a label still
            // shows a non-empty label whenever HostName is set.
            return new SummaryHostBrief
            {
                Id = virtualMachineSummary.HostId,
                ClusterId = virtualMachineSummary.ClusterId,
                ClusterName = cluster == null
                    ? string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel
                    : string.IsNullOrEmpty(cluster.ClusterName) ?
                        string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel : cluster.ClusterName,
                ClusterType = cluster == null ? 0 : (int)cluster.ClusterType,
                HostAddress = virtualMachineSummary.HostAddress,
                HostLabel = string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel,
                HostName = virtualMachineSummary.HostName,
                HostType = (int)virtualMachineSummary.HostType
            };
        }

        /// <summary>
        /// Uses the same field logic as MapHost but fills SummaryHostBackupSettingsBrief. A change
        /// to the fallback rules in one method should be made in the other too, or the two views
        /// will name the same host differently.
        /// </summary>
        public static SummaryHostBackupSettingsBrief MapBackupSettingsHost(VirtualMachineSummary virtualMachineSummary, HostCluster cluster)
        {
            return new SummaryHostBackupSettingsBrief
            {
                Id = virtualMachineSummary.HostId,
                ClusterId = virtualMachineSummary.ClusterId,
                ClusterName = cluster == null
                    ? string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel
                    : string.IsNullOrEmpty(cluster.ClusterName) ?
                        string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel : cluster.ClusterName,
                ClusterType = cluster == null ? 0 : (int)cluster.ClusterType,
                HostAddress = virtualMachineSummary.HostAddress,
                HostLabel = string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel,
                HostName = virtualMachineSummary.HostName,
                HostType = (int)virtualMachineSummary.HostType
            };
        }

        /// <summary>
        /// Builds a grid row from a summary. Missing BackupLocationsSummary or
        /// BackupSettingsSummary fall back to false, empty or 0. BackupScheduleSummary and its
        /// BackupScheduleIds are read directly, so both must be non-null.
        /// </summary>
        public static SummaryVirtualMachineBrief MapVirtualMachine(VirtualMachineSummary virtualMachineSummary, Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider)
        {
            // Each listed schedule id becomes an item marked Assigned. SandboxRestoreSettings is
            // always empty in this overload. Unconfigured is the inverse of Configured and decides
            // below whether any history is filled in.
            var result = new SummaryVirtualMachineBrief
            {
                ClusterId = virtualMachineSummary.ClusterId,
                HostId = virtualMachineSummary.HostId,
                HostLabel = virtualMachineSummary.HostLabel,
                HostName = virtualMachineSummary.HostName,
                HostType = (int)virtualMachineSummary.HostType,
                VirtualMachineId = virtualMachineSummary.VirtualMachineId,
                VirtualMachineName = virtualMachineSummary.VirtualMachineName,
                VirtualMachineFullyQualifiedName = $"{virtualMachineSummary.VirtualMachineName} ({(string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel)})",
                VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId,
                VirtualMachineType = (int)virtualMachineSummary.VirtualMachineType,
                HasBackupLocation = virtualMachineSummary.BackupLocationsSummary != null && !string.IsNullOrEmpty(virtualMachineSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId),
                HasOffsiteLocation = virtualMachineSummary.BackupLocationsSummary != null && !string.IsNullOrEmpty(virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolId),
                BackupLocationPoolId = virtualMachineSummary.BackupLocationsSummary != null ? virtualMachineSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId : string.Empty,
                OffsiteLocationPoolId = virtualMachineSummary.BackupLocationsSummary != null ? virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolId : string.Empty,
                RetentionDays = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.RetentionDays : 0,
                SecondaryRetentionDays = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays : 0,
                UseEncryption = virtualMachineSummary.BackupSettingsSummary != null && virtualMachineSummary.BackupSettingsSummary.UseEncryption,
                BackupSchedules = virtualMachineSummary.BackupScheduleSummary.BackupScheduleIds.Select(scheduleId => new SummaryVirtualMachineBriefScheduleItem
                {
                    Assigned = true,
                    ScheduleId = scheduleId
                }).ToList(),
                SandboxRestoreSettings = new List<SummaryVirtualMachineBriefScheduleItem>(),
                Unconfigured = !virtualMachineSummary.Configured,
                MarkedForDeletion = virtualMachineSummary.MarkedForDeletion
            };

            // The label is the location of the last backup, not a name looked up from the pool id.
            // It is set only when a primary pool id exists; otherwise it keeps its default.
            if (result.HasBackupLocation && virtualMachineSummary.BackupLocationsSummary != null)
            {
                result.BackupLocationLabel = virtualMachineSummary.LastBackupLocation;
            }

            // Same rule for the offsite side: the label is set only when a secondary pool id
            // exists.
            if (result.HasOffsiteLocation && virtualMachineSummary.BackupLocationsSummary != null)
            {
                result.OffsiteLocationLabel = virtualMachineSummary.LastOffsiteCopyLocation; 
            }

            // Unconfigured VMs keep only identity, location and schedule data, and every result,
            // time and size field stays at its default. For configured VMs, LastBackupInfo and
            // LastOffsiteCopyInfo are dereferenced, so both must be present.
            if (!result.Unconfigured)
            {
                // Result enums are cast to int for the DTO. The same enum values go to JobMapper
                // just below for the CSS class and the text.
                result.LastBackupResult = (int) virtualMachineSummary.LastBackupResult;
                result.LastBackupHasWarnings = virtualMachineSummary.LastBackupHasWarnings;
                result.LastBackupJobId = virtualMachineSummary.LastBackupInfo.JobId;

                result.LastOffsiteCopyResult = (int) virtualMachineSummary.LastOffsiteCopyResult;
                result.LastOffsiteCopyHasWarnings = virtualMachineSummary.LastOffsiteHasWarnings;
                result.LastOffsiteCopyJobId = virtualMachineSummary.LastOffsiteCopyInfo.JobId;

                // The warnings flag goes to both the class and the text, so a result with warnings
                // can look different from a clean one.
                result.LastAttemptedBackupResultClass = JobMapper.MapGridLabel(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings);
                result.LastAttemptedBackupResultText = JobMapper.MapGridLabelText(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings);
                // If no attempt time exists, the formatter is given the resource text for no
                // backups taken.
                result.LastAttemptedBackupTime = Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedBackupTime, Resources.Strings.UiStrings.str_No_backups_taken);
                // Picks one of three texts. A processed size of 0 gives "No Changes". A processed
                // size smaller than the original, say 400 MB of 1 GB, gives the formatted
                // processed size followed by "(Compressed from" and the formatted original size.
                // Otherwise only the formatted processed size is shown.
                result.LastAttemptedBackupTransferSize = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize == 0 ? "No Changes" :
                    virtualMachineSummary.LastAttemptedBackupProcessedTransferSize < virtualMachineSummary.LastAttemptedBackupOriginalTransferSize
                    ? $"{Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupProcessedTransferSize)} (Compressed from {Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupOriginalTransferSize)})"
                    : Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupProcessedTransferSize);
                result.LastAttemptedBackupTransferSizeRaw = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize;
                // Durations are stored as whole seconds and turned into a TimeSpan before
                // formatting. The Raw field keeps the plain seconds value.
                result.LastAttemptedBackupDuration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(virtualMachineSummary.LastAttemptedBackupDuration));
                result.LastAttemptedBackupDurationRaw = virtualMachineSummary.LastAttemptedBackupDuration;
                result.LastAttemptedBackupLocation = virtualMachineSummary.LastAttemptedBackupLocation;

                // The offsite class call matches the backup call, but the text call also passes
                // JobOperationType.OffsiteCopy, so JobMapper can word the result text for offsite
                // copies.
                result.LastAttemptedOffsiteCopyResultClass = JobMapper.MapGridLabel(virtualMachineSummary.LastOffsiteCopyResult,virtualMachineSummary.LastOffsiteHasWarnings);
                result.LastAttemptedOffsiteCopyResultText = JobMapper.MapGridLabelText(virtualMachineSummary.LastOffsiteCopyResult, virtualMachineSummary.LastOffsiteHasWarnings, JobOperationType.OffsiteCopy);
                result.LastAttemptedOffsiteCopyTime = Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedOffsiteCopyTime, Resources.Strings.UiStrings.str_No_offsite_copies_taken);
                // The transfer size text follows the same three-way rule as the backup transfer
                // size above.
                result.LastAttemptedOffsiteCopyTransferSize = virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize == 0 ? "No Changes" :
                    virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize < virtualMachineSummary.LastAttemptedOffsiteCopyOriginalTransferSize
                        ? $"{Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize)} (Compressed from {Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedOffsiteCopyOriginalTransferSize)})"
                        : Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize);
                result.LastAttemptedOffsiteCopyTransferSizeRaw = virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize;
                result.LastAttemptedOffsiteCopyDuration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(virtualMachineSummary.LastAttemptedOffsiteCopyDuration));
                result.LastAttemptedOffsiteCopyDurationRaw = virtualMachineSummary.LastAttemptedOffsiteCopyDuration;
                result.LastAttemptedOffsiteCopyLocation = virtualMachineSummary.LastAttemptedOffsiteCopyLocation;

                // Successful times fall back to an empty string instead of a resource message and
                // pass three extra formatting flags. The Has flags below tell the UI whether a
                // value exists.
                result.LastSuccessfulBackupTime = Utilities.FormatDateTime(virtualMachineSummary.LastBackupTime, string.Empty, false, true, false);
                result.LastSuccessfulOffsiteCopyTime = Utilities.FormatDateTime(virtualMachineSummary.LastOffsiteCopyTime, string.Empty, false, true, false);

                // Each Has flag comes straight from whether the nullable time is set. It does not
                // depend on the formatted text, which may be a fallback message.
                result.HasSuccessfulBackup = virtualMachineSummary.LastBackupTime.HasValue;
                result.HasSuccessfulOffsiteCopy = virtualMachineSummary.LastOffsiteCopyTime.HasValue;
                result.HasAttemptedBackup = virtualMachineSummary.LastAttemptedBackupTime.HasValue;
                result.HasAttemptedOffsiteCopy = virtualMachineSummary.LastAttemptedOffsiteCopyTime.HasValue;
                result.HasNextBackupTime = virtualMachineSummary.NextBackupTime.HasValue;
                result.HasNextOffsiteCopyTime = virtualMachineSummary.NextOffsiteCopyTime.HasValue;

                // If no next run is scheduled, the formatter is given the resource text for no
                // backup scheduled. Total sizes are given both as formatted text and as raw
                // numbers.
                result.NextBackupTime = Utilities.FormatDateTime(virtualMachineSummary.NextBackupTime, Resources.Strings.UiStrings.str_No_backup_scheduled);
                result.TotalBackupSize = Utilities.FormatBytesReadable(virtualMachineSummary.TotalBackupSize);
                result.TotalBackupSizeRaw = virtualMachineSummary.TotalBackupSize;

                // Same pattern for offsite copies, with its own no-schedule resource text.
                result.NextOffsiteCopyTime = Utilities.FormatDateTime(virtualMachineSummary.NextOffsiteCopyTime, Resources.Strings.UiStrings.str_No_offsite_copies_scheduled);
                result.TotalOffsiteCopySize = Utilities.FormatBytesReadable(virtualMachineSummary.TotalOffsiteCopySize);
                result.TotalOffsiteCopySizeRaw = virtualMachineSummary.TotalOffsiteCopySize;
            }

            return result;
        }

        /// <summary>
        /// Builds a grid row from a plain VirtualMachine. The caller supplies the host label used
        /// in the fully qualified name. ClusterId, the host fields, retention and all history
        /// fields are left at their defaults. A repository pool counts as a location only if it
        /// exists and has a non-empty ID.
        /// </summary>
        public static SummaryVirtualMachineBrief MapVirtualMachine(VirtualMachine virtualMachine, string hostLabel, Dictionary<BackupSchedule, List<VirtualMachine>> scheduleSubscriptions, Dictionary<SandboxRestoreSetting, List<VirtualMachine>> sandboxSubscriptions)
        {
            var result = new SummaryVirtualMachineBrief
            {
                HostId = virtualMachine.HostId,
                VirtualMachineId = virtualMachine.ID,
                VirtualMachineName = virtualMachine.VirtualMachineName,
                VirtualMachineFullyQualifiedName = $"{virtualMachine.VirtualMachineName} ({hostLabel})",
                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                VirtualMachineType = (int)virtualMachine.VirtualMachineType,
                HasBackupLocation = virtualMachine.PrimaryRepositoryPool != null && !string.IsNullOrEmpty(virtualMachine.PrimaryRepositoryPool.ID),
                HasOffsiteLocation = virtualMachine.SecondaryRepositoryPool != null && !string.IsNullOrEmpty(virtualMachine.SecondaryRepositoryPool.ID),
                BackupLocationPoolId = virtualMachine.PrimaryRepositoryPool != null ? virtualMachine.PrimaryRepositoryPool.ID : string.Empty,
                OffsiteLocationPoolId = virtualMachine.SecondaryRepositoryPool != null ? virtualMachine.SecondaryRepositoryPool.ID : string.Empty,
                BackupSchedules = new List<SummaryVirtualMachineBriefScheduleItem>(),
                SandboxRestoreSettings = new List<SummaryVirtualMachineBriefScheduleItem>()
            };
            // A null dictionary leaves the schedule list empty. Otherwise every VM list in every
            // subscription is scanned, so the cost grows with the total number of subscribed
            // entries.
            if (scheduleSubscriptions != null)
            {
                foreach (var k in scheduleSubscriptions)
                {
                    foreach (var kv in k.Value)
                    {
                        // Matching compares IDs, not object references. If the same VM appears
                        // twice under one schedule, two items with the same ScheduleId are added.
                        if (kv.ID != virtualMachine.ID) continue;
                        result.BackupSchedules.Add(new SummaryVirtualMachineBriefScheduleItem()
                        {
                            Assigned = true,
                            Changed = false,
                            ScheduleId = k.Key.ID
                        });
                    }
                }
                
            }
            // Sandbox restore settings are gathered the same way, with the setting's ID as
            // ScheduleId.
            if (sandboxSubscriptions != null)
            {
                foreach (var k in sandboxSubscriptions)
                {
                    foreach (var kv in k.Value)
                    {
                        if (kv.ID != virtualMachine.ID) continue;
                        result.SandboxRestoreSettings.Add(new SummaryVirtualMachineBriefScheduleItem()
                        {
                            Assigned = true,
                            Changed = false,
                            ScheduleId = k.Key.ID
                        });
                    }
                }
            }

            // Both lists are always non-null, even when no subscription matches.
            return result;
        }
    }
}
