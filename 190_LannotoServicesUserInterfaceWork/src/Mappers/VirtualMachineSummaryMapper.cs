/*
 * Turns host-management and replication summary records, and raw virtual machine configuration
 * objects, into flat DTOs for the user interface service. Each public static method takes one
 * source record, plus an optional cluster, host label or subscription maps, and builds a new DTO.
 * It copies fields, casts enums to int, and turns dates, byte counts and durations into display
 * strings through Helpers.Utilities. The class keeps no fields, so calls share no state and may
 * come in any order. Host and cluster display names fall back from cluster name to host label to
 * host name, and the two MapVirtualMachine overloads fill the same DTO from different sources.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Logging;
using System.Linq;
using System;
using System.Collections.Generic;
using IContracts = Lannoto.Contracts.Interfaces;
using ServiceInterface = Lannoto.Services.UserInterface.Interface;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using HmData = Lannoto.Contracts.Data.HostManagement;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Constants.Retention;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using VirtualMachineType = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType;
using VssAgentStatus = Lannoto.Vmb.SharedContracts.Data.Config.VssAgentStatus;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    /// <summary>
    /// Static mapper with no fields, so each method's result depends only on its arguments and the
    /// helpers it calls.
    /// </summary>
    public static class VirtualMachineSummaryMapper
    {
        /// <summary>
        /// Reads BackupSettingsSummary and BackupLocationsSummary with no null checks. Both must
        /// therefore be present, or a NullReferenceException is thrown. This differs from
        /// MapVirtualMachine below, which guards every read of those objects.
        /// </summary>
        public static ServiceInterface.Dto.BackupSettingsBrief MapVmBackupSettings(HmData.VirtualMachineSummary virtualMachineSummary)
        {
            // HostDescription puts the label in brackets after the name when a name exists. For
            // example, HostName "hv01" and HostLabel "Lab" give "hv01 (Lab)". An empty or null
            // HostName gives just "Lab". VirtualMachineType is sent as the enum member's name
            // through Enum.GetName, which returns null for a value the enum does not define. The
            // two VSS resource keys are built from the VssAgentStatus member name, so renaming an
            // enum member changes which resource string is looked up. BackupVersionFormat reports
            // LatestBackupVersionFormat for an unconfigured machine instead of its stored value.
            // The nullable CDP and replication flags read null as false.
            var summary = new ServiceInterface.Dto.BackupSettingsBrief
                              {
                                  ClusterId = virtualMachineSummary.ClusterId,
                                  HostId = virtualMachineSummary.HostId,
                                  HostType = (int)virtualMachineSummary.HostType,
                                  HostOperatingSystem = (int)virtualMachineSummary.HostOperatingSystem,
                                  HostDescription = (string.IsNullOrEmpty(virtualMachineSummary.HostName))
                                                        ? virtualMachineSummary.HostLabel
                                                        : string.Format(
                                                            "{0} ({1})",
                                                            virtualMachineSummary.HostName,
                                                            virtualMachineSummary.HostLabel),
                                  HostAddress = virtualMachineSummary.HostAddress,
                                  VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId,
                                  VirtualMachineId = virtualMachineSummary.VirtualMachineId,
                                  VirtualMachineType = Enum.GetName(
                                      typeof(VirtualMachineType),
                                      virtualMachineSummary.VirtualMachineType),
                                  VirtualMachineName = virtualMachineSummary.VirtualMachineName,
                                  UseCompression = virtualMachineSummary.BackupSettingsSummary.UseCompression,
                                  UseEncryption = virtualMachineSummary.BackupSettingsSummary.UseEncryption,
                                  BackupIsos = virtualMachineSummary.BackupSettingsSummary.BackupIsos,
                                  SkipVss = virtualMachineSummary.BackupSettingsSummary.SkipVss,
                                  TruncateLogs = virtualMachineSummary.BackupSettingsSummary.TruncateLogs,
                                  VssAgentStatus = (int)virtualMachineSummary.BackupSettingsSummary.VssAgentStatus,
                                  VssAgentStatusTag = Utilities.GetResource(typeof(Lannoto.Resources.Strings.UiStrings), string.Format("str_VssAgentStatus_Tag_{0}", Enum.GetName(typeof(VssAgentStatus), virtualMachineSummary.BackupSettingsSummary.VssAgentStatus))),
                                  VssAgentStatusDescription = Utilities.GetResource(typeof(Lannoto.Resources.Strings.UiStrings), string.Format("str_VssAgentStatus_Description_{0}", Enum.GetName(typeof(VssAgentStatus), virtualMachineSummary.BackupSettingsSummary.VssAgentStatus))),
                                  ReverseDelta = virtualMachineSummary.BackupSettingsSummary.ReverseDelta,
                                  ReverseDeltaResetCount = virtualMachineSummary.BackupSettingsSummary.ReverseDeltaResetCount,
                                  FailOnIsos = virtualMachineSummary.BackupSettingsSummary.FailOnIsos,
                                  RetentionDays = virtualMachineSummary.BackupSettingsSummary.RetentionDays,
                                  RetentionDaysLabel = Helpers.Utilities.FormatRetentionLabel(virtualMachineSummary.BackupSettingsSummary.RetentionDays),
                                  SecondaryRetentionDays = virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays,
                                  SecondaryRetentionDaysLabel = Helpers.Utilities.FormatRetentionLabel(virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays),
                                  ExcludedVirtualDiskList = virtualMachineSummary.BackupSettingsSummary.ExcludedVirtualDiskList,
                                  CbtEnabled = virtualMachineSummary.BackupSettingsSummary.CbtEnabled,
                                  AutoEnableCbt = virtualMachineSummary.BackupSettingsSummary.AutoEnableCbt,
                                  DedupEnabled = virtualMachineSummary.BackupSettingsSummary.DedupEnabled,
                                  BackupVersionFormat = virtualMachineSummary.Configured ? (int)virtualMachineSummary.BackupSettingsSummary.BackupVersionFormat : (int)Contracts.Mappers.BackupData.BackupVersionFormatMapper.LatestBackupVersionFormat,
                                  CmcConfigurationTemplateStatus = (int)virtualMachineSummary.BackupSettingsSummary.CmcConfigurationTemplateStatus,
                                  CmcConfigurationTemplateVersionGuid = virtualMachineSummary.BackupSettingsSummary.CmcConfigurationTemplateVersionGuid,
                                  LastAttemptedTemplateAssignmentDate = Helpers.Utilities.FormatDateTime(virtualMachineSummary.BackupSettingsSummary.LastAttemptedTemplateAssignmentDate),
                                  DataVerificationEnabled = virtualMachineSummary.BackupSettingsSummary.DataVerificationEnabled,
                                  CdpEnabled = virtualMachineSummary.BackupSettingsSummary.CdpEnabled ?? false,
                                  CdpFrequency = (int)virtualMachineSummary.BackupSettingsSummary.CdpFrequency,
                                  CdpAppConsistency = (int)virtualMachineSummary.BackupSettingsSummary.CdpAppConsistency,
                                  ReplicationActive = virtualMachineSummary.BackupSettingsSummary.ReplicationActive ?? false,
                                  ReplicationEnabled = virtualMachineSummary.BackupSettingsSummary.ReplicationEnabled ?? false,
                                  HasPrimaryLocation = !string.IsNullOrEmpty(virtualMachineSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId),
                                  GfsArchivalPolicy = (int)virtualMachineSummary.BackupSettingsSummary.GfsArchivalPolicy,
                                  GfsArchiveWeekly = virtualMachineSummary.BackupSettingsSummary.GfsArchiveWeekly,
                                  GfsArchiveMonthly = virtualMachineSummary.BackupSettingsSummary.GfsArchiveMonthly,
                                  GfsArchiveYearly = virtualMachineSummary.BackupSettingsSummary.GfsArchiveYearly,
                              };

            // The DTO is built fresh on each call and is not cached or shared.
            return summary;
        }

        /// <summary>
        /// Builds the host entry for a backup summary; cluster may be null. ClusterName takes
        /// cluster.ClusterName when it is non-empty, otherwise HostLabel when non-empty, otherwise
        /// HostName. For example, a null cluster, an empty HostLabel and HostName "hv01" give
        /// ClusterName "hv01" and ClusterType Unknown. HostLabel uses the same label-then-name
        /// fallback, so the DTO's label is empty only when both source values are empty.
        /// </summary>
        public static ServiceInterface.Dto.SummaryHostBrief MapHost(HmData.VirtualMachineSummary virtualMachineSummary, HostClusterBase cluster)
        {
            return new ServiceInterface.Dto.SummaryHostBrief
                       {
                           Id = virtualMachineSummary.HostId,
                           ClusterId = virtualMachineSummary.ClusterId,
                           ClusterName = cluster == null
                                             ? string.IsNullOrEmpty(virtualMachineSummary.HostLabel)
                                                   ? virtualMachineSummary.HostName
                                                   : virtualMachineSummary.HostLabel
                                             : string.IsNullOrEmpty(cluster.ClusterName)
                                                   ? string.IsNullOrEmpty(virtualMachineSummary.HostLabel)
                                                         ? virtualMachineSummary.HostName
                                                         : virtualMachineSummary.HostLabel
                                                   : cluster.ClusterName,
                           ClusterType = cluster == null ? (int)HostClusterType.Unknown : (int)cluster.ClusterType,
                           HostAddress = virtualMachineSummary.HostAddress,
                           HostLabel = string.IsNullOrEmpty(virtualMachineSummary.HostLabel)
                                           ? virtualMachineSummary.HostName
                                           : virtualMachineSummary.HostLabel,
                           HostName = virtualMachineSummary.HostName,
                           HostType = (int)virtualMachineSummary.HostType,
                       };
        }

        /// <summary>
        /// Replication overload of MapHost with the same ClusterName, ClusterType and HostLabel
        /// fallbacks. It takes a HostCluster rather than a HostClusterBase, sets no HostAddress,
        /// and adds HostOperatingSystemType from the replication summary.
        /// </summary>
        public static ServiceInterface.Dto.SummaryHostReplicationBrief MapHost(Contracts.Data.ReplicationSummary.VirtualMachineReplicationSummary virtualMachineReplicationSummary, HostCluster cluster)
        {
            return new ServiceInterface.Dto.SummaryHostReplicationBrief
            {
                Id = virtualMachineReplicationSummary.HostId,
                ClusterId = virtualMachineReplicationSummary.ClusterId,
                ClusterName = cluster == null
                                  ? string.IsNullOrEmpty(virtualMachineReplicationSummary.HostLabel)
                                        ? virtualMachineReplicationSummary.HostName
                                        : virtualMachineReplicationSummary.HostLabel
                                  : string.IsNullOrEmpty(cluster.ClusterName)
                                        ? string.IsNullOrEmpty(virtualMachineReplicationSummary.HostLabel)
                                              ? virtualMachineReplicationSummary.HostName
                                              : virtualMachineReplicationSummary.HostLabel
                                        : cluster.ClusterName,
                ClusterType = cluster == null ? (int)HostClusterType.Unknown : (int)cluster.ClusterType,
                HostLabel = string.IsNullOrEmpty(virtualMachineReplicationSummary.HostLabel)
                                ? virtualMachineReplicationSummary.HostName
                                : virtualMachineReplicationSummary.HostLabel,
                HostName = virtualMachineReplicationSummary.HostName,
                HostType = (int)virtualMachineReplicationSummary.HostType,
                HostOperatingSystemType = (int)virtualMachineReplicationSummary.HostOperatingSystemType,
            };
        }

        /// <summary>
        /// Same host mapping as MapHost for backup summaries, written into the backup-settings host
        /// DTO. It also carries HostAddress and HostOperatingSystem. A null cluster again gives
        /// ClusterType Unknown and a name from label or host name.
        /// </summary>
        public static ServiceInterface.Dto.SummaryHostBackupSettingsBrief MapBackupSettingsHost(Contracts.Data.HostManagement.VirtualMachineSummary virtualMachineSummary, HostCluster cluster)
        {
            return new ServiceInterface.Dto.SummaryHostBackupSettingsBrief
            {
                Id = virtualMachineSummary.HostId,
                ClusterId = virtualMachineSummary.ClusterId,
                ClusterName = cluster == null
                                  ? string.IsNullOrEmpty(virtualMachineSummary.HostLabel)
                                        ? virtualMachineSummary.HostName
                                        : virtualMachineSummary.HostLabel
                                  : string.IsNullOrEmpty(cluster.ClusterName)
                                        ? string.IsNullOrEmpty(virtualMachineSummary.HostLabel)
                                              ? virtualMachineSummary.HostName
                                              : virtualMachineSummary.HostLabel
                                        : cluster.ClusterName,
                ClusterType = cluster == null ? (int)HostClusterType.Unknown : (int)cluster.ClusterType,
                HostAddress = virtualMachineSummary.HostAddress,
                HostLabel = string.IsNullOrEmpty(virtualMachineSummary.HostLabel)
                                ? virtualMachineSummary.HostName
                                : virtualMachineSummary.HostLabel,
                HostName = virtualMachineSummary.HostName,
                HostType = (int)virtualMachineSummary.HostType,
                HostOperatingSystem = (int)virtualMachineSummary.HostOperatingSystem,
            };
        }

        /// <summary>
        /// Builds the grid row for one virtual machine from a host-management summary.
        /// BackupSettingsSummary and BackupLocationsSummary may be null, and each read of them
        /// falls back to a default. BackupScheduleSummary is read directly and must be present.
        /// When the machine is configured, LastBackupInfo, LastOffsiteCopyInfo and
        /// LastSecondOffsiteCopyInfo must be present too.
        /// </summary>
        public static ServiceInterface.Dto.SummaryVirtualMachineBrief MapVirtualMachine(
            Contracts.Data.HostManagement.VirtualMachineSummary virtualMachineSummary,
            IContracts.Logging.ILogProvider logProvider)
        {
            // Cmc is true only when a template version GUID is present and the template status is
            // Applied. When the settings summary is null, the ?. gives a null string, so the left
            // test fails. The && then stops before the unguarded status read on the right.
            var summary = new ServiceInterface.Dto.SummaryVirtualMachineBrief
                       {
                           Cmc = !string.IsNullOrEmpty(virtualMachineSummary.BackupSettingsSummary?.CmcConfigurationTemplateVersionGuid) && (virtualMachineSummary.BackupSettingsSummary.CmcConfigurationTemplateStatus == WelleRix.Contracts.Dto.Enums.Common.TemplateAppliedStatus.Applied ? true :  false),
                           ClusterId = virtualMachineSummary.ClusterId,
                           HostId = virtualMachineSummary.HostId,
                           HostLabel = virtualMachineSummary.HostLabel,
                           HostName = virtualMachineSummary.HostName,
                           HostType = (int)virtualMachineSummary.HostType,
                           VirtualMachineId = virtualMachineSummary.VirtualMachineId,
                           VirtualMachineName = virtualMachineSummary.VirtualMachineName,
                       };

            // The fully qualified name puts the host in brackets, preferring the label over the
            // name. For example, VM "web01" on a host with an empty label and name "hv01" gives
            // "web01 (hv01)".
            summary.VirtualMachineFullyQualifiedName = string.Format("{0} ({1})", virtualMachineSummary.VirtualMachineName, string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel);
            summary.VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId;
            summary.VirtualMachineType = (int)virtualMachineSummary.VirtualMachineType;
            // A backup location counts only when the primary pool id is non-empty. An empty string
            // is treated the same as a missing locations summary.
            summary.HasBackupLocation = virtualMachineSummary.BackupLocationsSummary != null && !string.IsNullOrEmpty(virtualMachineSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId);
            // Offsite needs a non-null list with at least one pool id. An empty list gives false,
            // the same as a null list.
            summary.HasOffsiteLocation = virtualMachineSummary.BackupLocationsSummary != null && virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any();
            // The pool id falls back to string.Empty only when the whole locations summary is
            // missing. A present summary with a null id passes that null through.
            summary.BackupLocationPoolId = virtualMachineSummary.BackupLocationsSummary != null ? virtualMachineSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId : string.Empty;
            // A missing settings summary gives 0 retention days for both primary and secondary,
            // and false for immutability and encryption.
            summary.RetentionDays = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.RetentionDays : 0;
            summary.SecondaryRetentionDays = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays : 0;
            summary.SecondaryRetentionIsImmutable = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionIsImmutable : false;
            summary.UseEncryption = virtualMachineSummary.BackupSettingsSummary != null && virtualMachineSummary.BackupSettingsSummary.UseEncryption;
            // Each id in the schedule summary becomes one item marked Assigned. The list therefore
            // holds only the schedules the machine belongs to, in source order, and duplicate ids
            // give duplicate items.
            summary.BackupSchedules = virtualMachineSummary.BackupScheduleSummary.BackupScheduleIds.Select(scheduleId => new ServiceInterface.Dto.SummaryVirtualMachineBriefScheduleItem
            {
                Assigned = true,
                ScheduleId = scheduleId
            }).ToList();
            // This overload has no sandbox data, so it sends an empty list rather than null.
            summary.SandboxRestoreSettings = new List<ServiceInterface.Dto.SummaryVirtualMachineBriefScheduleItem>();
            // Unconfigured is the inverse of Configured. It decides whether the job-history block
            // further down runs.
            summary.Unconfigured = !virtualMachineSummary.Configured;
            summary.MarkedForDeletion = virtualMachineSummary.MarkedForDeletion;
            // A missing settings summary gives template status 0 and a null GUID. FormatDateTime
            // then receives a null date.
            summary.CmcConfigurationTemplateStatus = virtualMachineSummary.BackupSettingsSummary != null ? (int)virtualMachineSummary.BackupSettingsSummary.CmcConfigurationTemplateStatus : 0;
            summary.CmcConfigurationTemplateVersionGuid = virtualMachineSummary.BackupSettingsSummary?.CmcConfigurationTemplateVersionGuid;
            summary.LastAttemptedTemplateAssignmentDate = Helpers.Utilities.FormatDateTime(virtualMachineSummary.BackupSettingsSummary?.LastAttemptedTemplateAssignmentDate);
            // When settings are missing, the archival policy defaults to 0. The weekly, monthly
            // and yearly counts take the RetentionPolicies constants, not zero.
            summary.GfsArchivalPolicy = virtualMachineSummary.BackupSettingsSummary != null ? (int)virtualMachineSummary.BackupSettingsSummary.GfsArchivalPolicy : 0;
            summary.GfsArchiveWeekly = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.GfsArchiveWeekly : RetentionPolicies.ArchiveWeekly;
            summary.GfsArchiveMonthly = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.GfsArchiveMonthly : RetentionPolicies.ArchiveMonthly;
            summary.GfsArchiveYearly = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.GfsArchiveYearly : RetentionPolicies.ArchiveYearly;

            // CdpEnabled is a nullable bool here. A missing settings summary or a present summary
            // with a null flag gives false.
            summary.CdpEnabled = virtualMachineSummary.BackupSettingsSummary != null && (virtualMachineSummary.BackupSettingsSummary.CdpEnabled ?? false);
            // This test is true when the settings summary is null or CdpEnabled is not true.
            // A null CdpEnabled therefore counts as disabled and gets "Not Set", which
            // matches the "?? false" on the line above. MapVmBackupSettings also reads a null
            // CdpEnabled as false.
            summary.CdpVerboseString = virtualMachineSummary.BackupSettingsSummary is not {CdpEnabled: true}
                                           ? "Not Set"
                                           : Contracts.Mappers.VirtualMachine.VirtualMachineStateMapper.ToCdpVerboseString(virtualMachineSummary.BackupSettingsSummary.CdpFrequency);

            // HasBackupLocation is already false when the locations summary is null, so the second
            // test does not change the outcome. The label comes from LastBackupLocation, not from
            // the pool id.
            if (summary.HasBackupLocation && virtualMachineSummary.BackupLocationsSummary != null)
            {
                summary.BackupLocationLabel = virtualMachineSummary.LastBackupLocation;
            }

            // The offsite list is always created, so consumers get an empty list rather than null
            // when no secondary pools exist.
            summary.OffsiteLocationPoolSummaries = new List<ServiceInterface.Dto.OffsiteLocationPoolSummary>();

            // Same test as HasOffsiteLocation above, so entries are added exactly when that flag
            // is true.
            if (virtualMachineSummary.BackupLocationsSummary != null
                && virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null
                && virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any())
            {
                foreach (var poolId in virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds)
                {
                    // Every pool gets the same LastOffsiteCopyLocation label. For example, two
                    // secondary pool ids give two entries that differ only in
                    // OffsiteLocationPoolId.
                    var offsitePoolSummary = new ServiceInterface.Dto.OffsiteLocationPoolSummary
                    {
                        OffsiteLocationLabel = virtualMachineSummary.LastOffsiteCopyLocation,
                        OffsiteLocationPoolId = poolId
                    };

                    summary.OffsiteLocationPoolSummaries.Add(offsitePoolSummary);
                }
            }

            // Job history, sizes and schedule times are filled only for configured machines. An
            // unconfigured machine keeps the DTO's default values for all of these fields.
            if (!summary.Unconfigured)
            {
                summary.FirstOffsiteLocationPoolId = virtualMachineSummary.FirstOffsiteBackupLocationPoolId;
                summary.SecondOffsiteLocationPoolId = virtualMachineSummary.SecondOffsiteBackupLocationPoolId;

                summary.LastBackupResult = (int)virtualMachineSummary.LastBackupResult;
                summary.LastBackupHasWarnings = virtualMachineSummary.LastBackupHasWarnings;
                // LastBackupInfo is dereferenced without a check, so a configured summary must
                // carry it. The same holds for both offsite copy info objects below.
                summary.LastBackupJobId = virtualMachineSummary.LastBackupInfo.JobId;
                summary.LastOffsiteCopyResult = (int)virtualMachineSummary.LastOffsiteCopyResult;
                summary.LastSecondOffsiteCopyResult = (int)virtualMachineSummary.LastSecondOffsiteCopyResult;
                summary.LastOffsiteCopyHasWarnings = virtualMachineSummary.LastOffsiteHasWarnings;
                summary.LastSecondOffsiteCopyHasWarnings = virtualMachineSummary.LastSecondOffsiteHasWarnings;
                summary.LastOffsiteCopyJobId = virtualMachineSummary.LastOffsiteCopyInfo.JobId;
                summary.LastSecondOffsiteCopyJobId = virtualMachineSummary.LastSecondOffsiteCopyInfo.JobId;

                // The grid class and text are both derived from the same result and warning pair.
                // This keeps the colour and the wording of a row in step.
                summary.LastAttemptedBackupResultClass = JobMapper.MapGridLabel(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings);
                summary.LastAttemptedBackupResultText = JobMapper.MapGridLabelText(
                    virtualMachineSummary.LastBackupResult,
                    virtualMachineSummary.LastBackupHasWarnings,
                    JobOperationType.Backup);

                // A null attempted-backup time is replaced by the "no backups taken" resource
                // string rather than an empty cell.
                summary.LastAttemptedBackupTime = Helpers.Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedBackupTime, Lannoto.Resources.Strings.UiStrings.str_No_backups_taken);
                // Three cases are handled. A processed size of 0 shows "No Changes". A processed
                // size below the original shows both readable sizes, for example "<400 readable>
                // (Compressed from <1000 readable>)" for 400 and 1000 bytes. Otherwise only the
                // processed size is shown. An original size of 0 with a non-zero processed size
                // falls into the last case.
                summary.LastAttemptedBackupTransferSize = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize == 0L
                                                              ? "No Changes"
                                                              : virtualMachineSummary.LastAttemptedBackupProcessedTransferSize < virtualMachineSummary.LastAttemptedBackupOriginalTransferSize
                                                                    ? string.Format(
                                                                        "{0} (Compressed from {1})",
                                                                        Helpers.Utilities.FormatBytesReadable(
                                                                            virtualMachineSummary.LastAttemptedBackupProcessedTransferSize),
                                                                        Helpers.Utilities.FormatBytesReadable(
                                                                            virtualMachineSummary.LastAttemptedBackupOriginalTransferSize))
                                                                    : Helpers.Utilities.FormatBytesReadable(
                                                                        virtualMachineSummary.LastAttemptedBackupProcessedTransferSize);
                // The raw byte count is kept beside the display string, so the numeric value is
                // still available to the client.
                summary.LastAttemptedBackupTransferSizeRaw = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize;
                // The duration is stored in seconds. For example, 90 becomes a TimeSpan of 1
                // minute 30 seconds before formatting, and the raw field keeps 90.
                summary.LastAttemptedBackupDuration = Helpers.Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(virtualMachineSummary.LastAttemptedBackupDuration));
                summary.LastAttemptedBackupDurationRaw = virtualMachineSummary.LastAttemptedBackupDuration;
                // The attempted location is copied as stored and is independent of
                // BackupLocationLabel set earlier from LastBackupLocation.
                summary.LastAttemptedBackupLocation = virtualMachineSummary.LastAttemptedBackupLocation;

                // The first and second offsite copies each use their own result and warning flag.
                // A failure on one does not colour the other's cell.
                summary.LastAttemptedOffsiteCopyResultClass =
                    JobMapper.MapGridLabel(
                        virtualMachineSummary.LastOffsiteCopyResult,
                        virtualMachineSummary.LastOffsiteHasWarnings);

                summary.LastAttemptedSecondOffsiteCopyResultClass =
                    JobMapper.MapGridLabel(
                        virtualMachineSummary.LastSecondOffsiteCopyResult,
                        virtualMachineSummary.LastSecondOffsiteHasWarnings);

                // Both offsite texts pass JobOperationType.OffsiteCopy. The second copy gets the
                // same wording rules as the first, not a distinct operation type.
                summary.LastAttemptedOffsiteCopyResultText = JobMapper.MapGridLabelText(
                    virtualMachineSummary.LastOffsiteCopyResult,
                    virtualMachineSummary.LastOffsiteHasWarnings,
                    JobOperationType.OffsiteCopy);

                summary.LastAttemptedSecondOffsiteCopyResultText =
                    JobMapper.MapGridLabelText(
                        virtualMachineSummary.LastSecondOffsiteCopyResult,
                        virtualMachineSummary.LastSecondOffsiteHasWarnings,
                        JobOperationType.OffsiteCopy);

                // Both offsite times fall back to the same "no offsite copies taken" resource
                // string when null.
                summary.LastAttemptedOffsiteCopyTime = Helpers.Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedOffsiteCopyTime, Lannoto.Resources.Strings.UiStrings.str_No_offsite_copies_taken);
                summary.LastAttemptedSecondOffsiteCopyTime = Helpers.Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedSecondOffsiteCopyTime, Lannoto.Resources.Strings.UiStrings.str_No_offsite_copies_taken);
                // Same three-way size rule as the backup transfer size, applied to the first
                // offsite copy's processed and original sizes.
                summary.LastAttemptedOffsiteCopyTransferSize = virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize == 0L
                                                                   ? "No Changes"
                                                                   : virtualMachineSummary.
                                                                         LastAttemptedOffsiteCopyProcessedTransferSize
                                                                     <
                                                                     virtualMachineSummary.
                                                                         LastAttemptedOffsiteCopyOriginalTransferSize
                                                                         ? string.Format(
                                                                             "{0} (Compressed from {1})",
                                                                             Helpers.Utilities.FormatBytesReadable(
                                                                                 virtualMachineSummary.
                                                                                     LastAttemptedOffsiteCopyProcessedTransferSize),
                                                                             Helpers.Utilities.FormatBytesReadable(
                                                                                 virtualMachineSummary.
                                                                                     LastAttemptedOffsiteCopyOriginalTransferSize))
                                                                         : Helpers.Utilities.FormatBytesReadable(
                                                                             virtualMachineSummary.
                                                                                 LastAttemptedOffsiteCopyProcessedTransferSize);

                // Same three-way size rule again, applied to the second offsite copy's own
                // processed and original sizes.
                summary.LastAttemptedSecondOffsiteCopyTransferSize = virtualMachineSummary.LastAttemptedSecondOffsiteCopyProcessedTransferSize == 0L
                                                                   ? "No Changes"
                                                                   : virtualMachineSummary.
                                                                         LastAttemptedSecondOffsiteCopyProcessedTransferSize
                                                                     <
                                                                     virtualMachineSummary.
                                                                         LastAttemptedSecondOffsiteCopyOriginalTransferSize
                                                                         ? string.Format(
                                                                             "{0} (Compressed from {1})",
                                                                             Helpers.Utilities.FormatBytesReadable(
                                                                                 virtualMachineSummary.
                                                                                     LastAttemptedSecondOffsiteCopyProcessedTransferSize),
                                                                             Helpers.Utilities.FormatBytesReadable(
                                                                                 virtualMachineSummary.
                                                                                     LastAttemptedSecondOffsiteCopyOriginalTransferSize))
                                                                         : Helpers.Utilities.FormatBytesReadable(
                                                                             virtualMachineSummary.
                                                                                 LastAttemptedSecondOffsiteCopyProcessedTransferSize);

                // Raw offsite sizes and durations are copied unformatted beside their display
                // strings, as for the backup values.
                summary.LastAttemptedOffsiteCopyTransferSizeRaw = virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize;
                summary.LastAttemptedSecondOffsiteCopyTransferSizeRaw = virtualMachineSummary.LastAttemptedSecondOffsiteCopyProcessedTransferSize;
                // Offsite durations are seconds turned into a TimeSpan, following the same rule as
                // the backup duration.
                summary.LastAttemptedOffsiteCopyDuration = Helpers.Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(virtualMachineSummary.LastAttemptedOffsiteCopyDuration));
                summary.LastAttemptedSecondOffsiteCopyDuration = Helpers.Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds(virtualMachineSummary.LastAttemptedSecondOffsiteCopyDuration));
                summary.LastAttemptedOffsiteCopyDurationRaw = virtualMachineSummary.LastAttemptedOffsiteCopyDuration;
                summary.LastAttemptedSecondOffsiteCopyDurationRaw = virtualMachineSummary.LastAttemptedSecondOffsiteCopyDuration;
                summary.LastAttemptedOffsiteCopyLocation = virtualMachineSummary.LastAttemptedOffsiteCopyLocation;
                summary.LastAttemptedSecondOffsiteCopyLocation = virtualMachineSummary.LastAttemptedSecondOffsiteCopyLocation;

                // Successful times use an empty fallback, so a machine that never succeeded shows
                // a blank cell, unlike the attempted times above. The two trailing booleans are
                // formatting options taken by FormatDateTime.
                summary.LastSuccessfulBackupTime = Helpers.Utilities.FormatDateTime(virtualMachineSummary.LastBackupTime, string.Empty, false, true);
                summary.LastSuccessfulOffsiteCopyTime = Helpers.Utilities.FormatDateTime(virtualMachineSummary.LastOffsiteCopyTime, string.Empty, false, true);
                summary.LastSuccessfulSecondOffsiteCopyTime = Helpers.Utilities.FormatDateTime(virtualMachineSummary.LastSecondOffsiteCopyTime, string.Empty, false, true);

                // The Has* flags come straight from null tests on the source times, not from the
                // formatted strings. A blank formatted cell and a false flag therefore agree.
                summary.HasSuccessfulBackup = virtualMachineSummary.LastBackupTime != null;
                summary.HasSuccessfulOffsiteCopy = virtualMachineSummary.LastOffsiteCopyTime != null;
                summary.HasSuccessfulSecondOffsiteCopy = virtualMachineSummary.LastSecondOffsiteCopyTime != null;

                summary.HasAttemptedBackup = virtualMachineSummary.LastAttemptedBackupTime != null;
                summary.HasAttemptedOffsiteCopy = virtualMachineSummary.LastAttemptedOffsiteCopyTime != null;
                summary.HasAttemptedSecondOffsiteCopy = virtualMachineSummary.LastAttemptedSecondOffsiteCopyTime != null;
                
                // Next-run flags exist only for the backup and the first offsite copy; no next
                // time is mapped for the second offsite copy.
                summary.HasNextBackupTime = virtualMachineSummary.NextBackupTime != null;
                summary.HasNextOffsiteCopyTime = virtualMachineSummary.NextOffsiteCopyTime != null;
                
                // Null next times show the "no backup scheduled" and "no offsite copies scheduled"
                // resource strings.
                summary.NextBackupTime = Helpers.Utilities.FormatDateTime(virtualMachineSummary.NextBackupTime, Lannoto.Resources.Strings.UiStrings.str_No_backup_scheduled);
                // Totals are sent both as readable strings and as raw byte counts, for the backup
                // and both offsite copies.
                summary.TotalBackupSize = Helpers.Utilities.FormatBytesReadable(virtualMachineSummary.TotalBackupSize);
                summary.TotalBackupSizeRaw = virtualMachineSummary.TotalBackupSize;
                summary.NextOffsiteCopyTime = Helpers.Utilities.FormatDateTime(virtualMachineSummary.NextOffsiteCopyTime, Lannoto.Resources.Strings.UiStrings.str_No_offsite_copies_scheduled);
                summary.TotalOffsiteCopySize = Helpers.Utilities.FormatBytesReadable(virtualMachineSummary.TotalOffsiteCopySize);
                summary.TotalSecondOffsiteCopySize = Helpers.Utilities.FormatBytesReadable(virtualMachineSummary.TotalSecondOffsiteCopySize);
                summary.TotalOffsiteCopySizeRaw = virtualMachineSummary.TotalOffsiteCopySize;
                summary.TotalSecondOffsiteCopySizeRaw = virtualMachineSummary.TotalSecondOffsiteCopySize;
            }

            return summary;
        }

        /// <summary>
        /// Builds the replication grid row. A null summary returns null here, so callers must
        /// expect null entries, unlike the other mappers, which would throw.
        /// </summary>
        public static ServiceInterface.Dto.SummaryVirtualMachineReplicationBrief MapVirtualMachineReplciationSummary(
            Contracts.Data.ReplicationSummary.VirtualMachineReplicationSummary virtualMachineSummary,
            IContracts.Logging.ILogProvider logProvider)
        {
            if (virtualMachineSummary == null)
            {
                return null;
            }

            var summary = new ServiceInterface.Dto.SummaryVirtualMachineReplicationBrief
            {
                ClusterId = virtualMachineSummary.ClusterId,
                HostId = virtualMachineSummary.HostId,
                HostLabel = virtualMachineSummary.HostLabel,
                HostName = virtualMachineSummary.HostName,
                HostType = (int)virtualMachineSummary.HostType,
                HostOperatingSystemType = (int)virtualMachineSummary.HostOperatingSystemType,
                VirtualMachineId = virtualMachineSummary.VirtualMachineId,
                VirtualMachineName = virtualMachineSummary.VirtualMachineName
            };

            // Concatenation gives the same "name (label or host)" form as the string.Format in
            // MapVirtualMachine. A null VM name becomes an empty string, so the result starts with
            // " (".
            summary.VirtualMachineFullyQualifiedName = (virtualMachineSummary.VirtualMachineName + " (" + (string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel) + ")");
            summary.VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId;
            summary.BootStatus = (int)virtualMachineSummary.BootStatus;
            summary.BootedVmId = virtualMachineSummary.BootedVmId;
            summary.LastReplicationJobId = virtualMachineSummary.LastReplicationJobId;
            summary.LastReplicationResult = (int)virtualMachineSummary.LastReplicationResult;
            // Replication times are copied as values, not formatted into display strings as the
            // backup mapper does.
            summary.LastReplicationTime = virtualMachineSummary.LastReplicationTime;
            summary.LastSuccessfulReplicationTime = virtualMachineSummary.LastSuccessfulReplicationTime;
            summary.ReplicationAosAccountId = virtualMachineSummary.ReplicationAosAccountId;
            summary.ReplicationAosUsername = virtualMachineSummary.ReplicationAosUsername;
            summary.ReplicationTargetHostId = virtualMachineSummary.ReplicationTargetHostId;
            // ReplicationPaused is set to false in every case; no source field is read for it.
            summary.ReplicationPaused = false;
            summary.Id = virtualMachineSummary.Id;
            summary.HasReplication = virtualMachineSummary.HasReplication;
            
            // CdpFrequency is nullable. Null gives 0 for both the enum value and the minutes. A
            // value is cast to CdpMaxFrequency and converted to minutes by ToCdpFrequency.
            summary.CdpEnabled = virtualMachineSummary.CdpEnabled;
            summary.CdpFrequencyMinutes = virtualMachineSummary.CdpFrequency != null ? Contracts.Mappers.VirtualMachine.VirtualMachineStateMapper.ToCdpFrequency((Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency)virtualMachineSummary.CdpFrequency) : 0;
            summary.CdpFrequency = virtualMachineSummary.CdpFrequency != null ? (int)virtualMachineSummary.CdpFrequency : (int)0;

            return summary;
        }

        /// <summary>
        /// Builds the same grid row DTO from a configuration object instead of a summary, so no job
        /// history or sizes are filled. Schedule and sandbox membership is found by scanning every
        /// list in the two maps. The cost grows with the total number of machines across all lists.
        /// Either map may be null.
        /// </summary>
        public static ServiceInterface.Dto.SummaryVirtualMachineBrief MapVirtualMachine(VirtualMachineBase virtualMachine, string hostLabel, Dictionary<BackupSchedule, List<VirtualMachineBase>> scheduleSubscriptions, Dictionary<Contracts.Data.Config.SandboxRestoreSetting, List<VirtualMachineBase>> sandboxSubscriptions)
        {
            // The Cmc rule matches the summary overload. ClusterId, HostName and HostLabel are
            // left unset, and hostLabel is used only in the fully qualified name, as given, with
            // no fallback.
            var summary = new ServiceInterface.Dto.SummaryVirtualMachineBrief
            {
                Cmc = !string.IsNullOrEmpty(virtualMachine.BackupSettings?.CmcConfigurationTemplateVersionGuid) && virtualMachine.BackupSettings.CmcConfigurationTemplateStatus == TemplateAppliedStatus.Applied,
                HostId = virtualMachine.HostId,
                VirtualMachineId = virtualMachine.ID,
                VirtualMachineName = virtualMachine.VirtualMachineName,
                VirtualMachineFullyQualifiedName = string.Format("{0} ({1})", virtualMachine.VirtualMachineName, hostLabel),
                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                VirtualMachineType = (int)virtualMachine.VirtualMachineType,
                HasBackupLocation = !string.IsNullOrEmpty(virtualMachine.PrimaryBackupLocationId),
                HasOffsiteLocation = virtualMachine.SecondaryBackupLocationsIds != null && virtualMachine.SecondaryBackupLocationsIds.Any(),
                BackupLocationPoolId = virtualMachine.PrimaryBackupLocationId,
                BackupSchedules = new List<ServiceInterface.Dto.SummaryVirtualMachineBriefScheduleItem>(),
                SandboxRestoreSettings = new List<ServiceInterface.Dto.SummaryVirtualMachineBriefScheduleItem>(),
                CmcConfigurationTemplateVersionGuid = virtualMachine.BackupSettings?.CmcConfigurationTemplateVersionGuid,
                CmcConfigurationTemplateStatus = virtualMachine.BackupSettings != null ? (int)virtualMachine.BackupSettings.CmcConfigurationTemplateStatus : 0,
                LastAttemptedTemplateAssignmentDate = Helpers.Utilities.FormatDateTime(virtualMachine.BackupSettings?.LastAttemptedTemplateAssignmentDate),

            };
            // Entries carry only the pool id. No location label is available from a configuration
            // object.
            summary.OffsiteLocationPoolSummaries = new List<ServiceInterface.Dto.OffsiteLocationPoolSummary>();
            if (summary.HasOffsiteLocation)
            {
                foreach (var poolId in virtualMachine.SecondaryBackupLocationsIds)
                {
                    var offsitePoolSummary = new ServiceInterface.Dto.OffsiteLocationPoolSummary
                    {
                        OffsiteLocationPoolId = poolId
                    };

                    summary.OffsiteLocationPoolSummaries.Add(offsitePoolSummary);
                }
            }

            // A null map is skipped, leaving BackupSchedules as the empty list created above.
            if (scheduleSubscriptions != null)
            {
                foreach (var scheduleSubscription in scheduleSubscriptions)
                {
                    foreach (var scheduleVm in scheduleSubscription.Value)
                    {
                        // Matching is by ID, not by reference. If the same machine appears twice
                        // in one schedule's list, that schedule is added twice.
                        if (scheduleVm.ID == virtualMachine.ID)
                        {
                            // Changed starts as false, so the item describes the stored assignment
                            // rather than an edit in progress.
                            summary.BackupSchedules.Add(new ServiceInterface.Dto.SummaryVirtualMachineBriefScheduleItem
                            {
                                Assigned = true,
                                Changed = false,
                                ScheduleId = scheduleSubscription.Key.ID,
                            });
                        }
                    }
                }
            }

            // Sandbox restore settings are matched the same way, by machine ID across every list
            // in the map. A null map leaves the list empty.
            if (sandboxSubscriptions != null)
            {
                foreach (var sandboxSubscription in sandboxSubscriptions)
                {
                    foreach (var sandboxVm in sandboxSubscription.Value)
                    {
                        if (sandboxVm.ID == virtualMachine.ID)
                        {
                            summary.SandboxRestoreSettings.Add(new ServiceInterface.Dto.SummaryVirtualMachineBriefScheduleItem
                            {
                                Assigned = true,
                                Changed = false,
                                ScheduleId = sandboxSubscription.Key.ID,
                            });
                        }
                    }
                }
            }

            // The DTO is returned with lists that are always non-null, even when no subscriptions
            // matched.
            return summary;
        }
    }
}
