/*
 * Flattens stored virtual machine data into brief objects for display: backup settings, host and
 * cluster rows, per-VM backup and offsite-copy status, and replication status. Every method is
 * static, shares no state and builds a new brief from its arguments, so the methods can be called
 * in any order. The host mappers all use the same rule for names: use the host label, or the host
 * name when the label is empty, and use the cluster name when a cluster with a non-empty name is
 * passed. The two MapVirtualMachine overloads fill the same brief type from different sources: the
 * summary-based one adds job history, and the VirtualMachineBase one works out schedule and
 * sandbox membership from subscription dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Constants.Retention;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Contracts.Mappers.VirtualMachine;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.Mappers;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using VirtualMachineType = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType;
using VssAgentStatus = Lannoto.Vmb.SharedContracts.Data.Config.VssAgentStatus;

namespace Lannoto.Services.Agent.Worker.Mappers
{
  public static class VirtualMachineSummaryMapper
  {
    /// <summary>
    /// Copies host identity, VM identity and every backup setting into one flat brief. Unlike
    /// MapVirtualMachine, this method reads virtualMachineSummary, BackupSettingsSummary and
    /// BackupLocationsSummary without null checks, so all three must be non-null on entry.
    /// </summary>
    public static BackupSettingsBrief MapVmBackupSettings(VirtualMachineSummary virtualMachineSummary)
    {
      BackupSettingsBrief backupSettingsBrief = new BackupSettingsBrief();
      backupSettingsBrief.ClusterId = virtualMachineSummary.ClusterId;
      backupSettingsBrief.HostId = virtualMachineSummary.HostId;
      // Enum values cross into the brief as plain ints, so they keep their numeric values and not
      // their names.
      backupSettingsBrief.HostType = (int) virtualMachineSummary.HostType;
      backupSettingsBrief.HostOperatingSystem = (int) virtualMachineSummary.HostOperatingSystem;
      // An empty or null host name leaves the label alone; otherwise the result is "name (label)".
      // For example, name "hv01" and label "Lab" give "hv01 (Lab)", and name "" with label "Lab"
      // gives "Lab".
      backupSettingsBrief.HostDescription = string.IsNullOrEmpty(virtualMachineSummary.HostName) ? virtualMachineSummary.HostLabel : string.Format("{0} ({1})", (object) virtualMachineSummary.HostName, (object) virtualMachineSummary.HostLabel);
      backupSettingsBrief.HostAddress = virtualMachineSummary.HostAddress;
      backupSettingsBrief.VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId;
      backupSettingsBrief.VirtualMachineId = virtualMachineSummary.VirtualMachineId;
      // Unlike the int fields around it, the VM type is stored as its enum member name, from
      // Enum.GetName. GetName yields null for a value that is not a defined member.
      backupSettingsBrief.VirtualMachineType = Enum.GetName(typeof (VirtualMachineType), (object) virtualMachineSummary.VirtualMachineType);
      backupSettingsBrief.VirtualMachineName = virtualMachineSummary.VirtualMachineName;
      backupSettingsBrief.UseCompression = virtualMachineSummary.BackupSettingsSummary.UseCompression;
      backupSettingsBrief.UseEncryption = virtualMachineSummary.BackupSettingsSummary.UseEncryption;
      backupSettingsBrief.BackupIsos = virtualMachineSummary.BackupSettingsSummary.BackupIsos;
      backupSettingsBrief.SkipVss = virtualMachineSummary.BackupSettingsSummary.SkipVss;
      backupSettingsBrief.TruncateLogs = virtualMachineSummary.BackupSettingsSummary.TruncateLogs;
      backupSettingsBrief.VssAgentStatus = (int) virtualMachineSummary.BackupSettingsSummary.VssAgentStatus;
      // The resource key is the fixed prefix plus the enum member name of the VSS agent status. A
      // status whose member name is X looks up "str_VssAgentStatus_Tag_X" here and
      // "str_VssAgentStatus_Description_X" on the next line. Renaming an enum member therefore
      // changes which resource is looked up.
      backupSettingsBrief.VssAgentStatusTag = Utilities.GetResource(UiStrings.ResourceManager, string.Format("str_VssAgentStatus_Tag_{0}", (object) Enum.GetName(typeof (VssAgentStatus), (object) virtualMachineSummary.BackupSettingsSummary.VssAgentStatus)));
      backupSettingsBrief.VssAgentStatusDescription = Utilities.GetResource(UiStrings.ResourceManager, string.Format("str_VssAgentStatus_Description_{0}", (object) Enum.GetName(typeof (VssAgentStatus), (object) virtualMachineSummary.BackupSettingsSummary.VssAgentStatus)));
      backupSettingsBrief.ReverseDelta = virtualMachineSummary.BackupSettingsSummary.ReverseDelta;
      backupSettingsBrief.ReverseDeltaResetCount = virtualMachineSummary.BackupSettingsSummary.ReverseDeltaResetCount;
      backupSettingsBrief.FailOnIsos = virtualMachineSummary.BackupSettingsSummary.FailOnIsos;
      backupSettingsBrief.RetentionDays = virtualMachineSummary.BackupSettingsSummary.RetentionDays;
      // The raw day counts and the labels made from them by Utilities.FormatRetentionLabel are
      // kept side by side for both the primary and the secondary retention.
      backupSettingsBrief.RetentionDaysLabel = Utilities.FormatRetentionLabel(virtualMachineSummary.BackupSettingsSummary.RetentionDays);
      backupSettingsBrief.SecondaryRetentionDays = virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays;
      backupSettingsBrief.SecondaryRetentionDaysLabel = Utilities.FormatRetentionLabel(virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays);
      backupSettingsBrief.ExcludedVirtualDiskList = virtualMachineSummary.BackupSettingsSummary.ExcludedVirtualDiskList;
      backupSettingsBrief.CbtEnabled = virtualMachineSummary.BackupSettingsSummary.CbtEnabled;
      backupSettingsBrief.AutoEnableCbt = virtualMachineSummary.BackupSettingsSummary.AutoEnableCbt;
      backupSettingsBrief.DedupEnabled = virtualMachineSummary.BackupSettingsSummary.DedupEnabled;
      // A configured VM keeps the format stored in its settings. An unconfigured VM is shown with
      // BackupVersionFormatMapper.LatestBackupVersionFormat, whatever its settings hold.
      backupSettingsBrief.BackupVersionFormat = (int) (virtualMachineSummary.Configured ? virtualMachineSummary.BackupSettingsSummary.BackupVersionFormat : BackupVersionFormatMapper.LatestBackupVersionFormat);
      backupSettingsBrief.CmcConfigurationTemplateStatus = (int) virtualMachineSummary.BackupSettingsSummary.CmcConfigurationTemplateStatus;
      backupSettingsBrief.CmcConfigurationTemplateVersionGuid = virtualMachineSummary.BackupSettingsSummary.CmcConfigurationTemplateVersionGuid;
      // The nullable assignment date passes through Utilities.FormatDateTime with no fallback
      // text, unlike the job times in MapVirtualMachine.
      backupSettingsBrief.LastAttemptedTemplateAssignmentDate = Utilities.FormatDateTime(virtualMachineSummary.BackupSettingsSummary.LastAttemptedTemplateAssignmentDate);
      backupSettingsBrief.DataVerificationEnabled = virtualMachineSummary.BackupSettingsSummary.DataVerificationEnabled;
      // A missing CDP flag counts as disabled here, as in the brief built by MapVirtualMachine.
      backupSettingsBrief.CdpEnabled = virtualMachineSummary.BackupSettingsSummary.CdpEnabled.GetValueOrDefault();
      backupSettingsBrief.CdpFrequency = virtualMachineSummary.BackupSettingsSummary.CdpFrequency;
      backupSettingsBrief.CdpAppConsistency = virtualMachineSummary.BackupSettingsSummary.CdpAppConsistency;
      // ReplicationActive and ReplicationEnabled are nullable in the summary; GetValueOrDefault
      // turns a missing value into false.
      backupSettingsBrief.ReplicationActive = virtualMachineSummary.BackupSettingsSummary.ReplicationActive.GetValueOrDefault();
      backupSettingsBrief.ReplicationEnabled = virtualMachineSummary.BackupSettingsSummary.ReplicationEnabled.GetValueOrDefault();
      // Only a non-empty primary pool id counts as a primary location; null and "" both give
      // false.
      backupSettingsBrief.HasPrimaryLocation = !string.IsNullOrEmpty(virtualMachineSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId);
      // The GFS policy is cast to int, while the weekly, monthly and yearly archive values pass
      // through unchanged.
      backupSettingsBrief.GfsArchivalPolicy = (int) virtualMachineSummary.BackupSettingsSummary.GfsArchivalPolicy;
      backupSettingsBrief.GfsArchiveWeekly = virtualMachineSummary.BackupSettingsSummary.GfsArchiveWeekly;
      backupSettingsBrief.GfsArchiveMonthly = virtualMachineSummary.BackupSettingsSummary.GfsArchiveMonthly;
      backupSettingsBrief.GfsArchiveYearly = virtualMachineSummary.BackupSettingsSummary.GfsArchiveYearly;
      return backupSettingsBrief;
    }

    /// <summary>
    /// ClusterName uses cluster.ClusterName when cluster is non-null and its name is non-empty;
    /// otherwise it falls back to the host label, or to the host name when the label is empty. For
    /// example, a null cluster, label "" and name "hv01" give ClusterName "hv01", HostLabel "hv01"
    /// and ClusterType 0. ClusterType is 0 whenever cluster is null.
    /// </summary>
    public static SummaryHostBrief MapHost(VirtualMachineSummary virtualMachineSummary, HostClusterBase cluster)
    {
      return new SummaryHostBrief()
      {
        Id = virtualMachineSummary.HostId,
        ClusterId = virtualMachineSummary.ClusterId,
        ClusterName = cluster != null ? (string.IsNullOrEmpty(cluster.ClusterName) ? (string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel) : cluster.ClusterName) : (string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel),
        ClusterType = cluster != null ? (int) cluster.ClusterType : 0,
        HostAddress = virtualMachineSummary.HostAddress,
        HostLabel = string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel,
        HostName = virtualMachineSummary.HostName,
        HostType = (int) virtualMachineSummary.HostType,
        HostOs = (int) virtualMachineSummary.HostOperatingSystem
      };
    }

    /// <summary>
    /// Applies the same cluster-name and host-label fallback as the other MapHost overload, but for
    /// replication summaries. This brief carries no host address, and the operating system goes
    /// into HostOperatingSystemType. A null cluster gives ClusterType 0.
    /// </summary>
    public static SummaryHostReplicationBrief MapHost(VirtualMachineReplicationSummary virtualMachineReplicationSummary, HostCluster cluster)
    {
      return new SummaryHostReplicationBrief()
      {
        Id = virtualMachineReplicationSummary.HostId,
        ClusterId = virtualMachineReplicationSummary.ClusterId,
        ClusterName = cluster != null ? (string.IsNullOrEmpty(cluster.ClusterName) ? (string.IsNullOrEmpty(virtualMachineReplicationSummary.HostLabel) ? virtualMachineReplicationSummary.HostName : virtualMachineReplicationSummary.HostLabel) : cluster.ClusterName) : (string.IsNullOrEmpty(virtualMachineReplicationSummary.HostLabel) ? virtualMachineReplicationSummary.HostName : virtualMachineReplicationSummary.HostLabel),
        ClusterType = cluster != null ? (int) cluster.ClusterType : 0,
        HostLabel = string.IsNullOrEmpty(virtualMachineReplicationSummary.HostLabel) ? virtualMachineReplicationSummary.HostName : virtualMachineReplicationSummary.HostLabel,
        HostName = virtualMachineReplicationSummary.HostName,
        HostType = (int) virtualMachineReplicationSummary.HostType,
        HostOperatingSystemType = (int) virtualMachineReplicationSummary.HostOperatingSystemType
      };
    }

    /// <summary>
    /// Matches MapHost for backup summaries, including the fallback chain and HostAddress, but
    /// takes a HostCluster and fills a SummaryHostBackupSettingsBrief, whose OS field is
    /// HostOperatingSystem.
    /// </summary>
    public static SummaryHostBackupSettingsBrief MapBackupSettingsHost(VirtualMachineSummary virtualMachineSummary, HostCluster cluster)
    {
      return new SummaryHostBackupSettingsBrief()
      {
        Id = virtualMachineSummary.HostId,
        ClusterId = virtualMachineSummary.ClusterId,
        ClusterName = cluster != null ? (string.IsNullOrEmpty(cluster.ClusterName) ? (string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel) : cluster.ClusterName) : (string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel),
        ClusterType = cluster != null ? (int) cluster.ClusterType : 0,
        HostAddress = virtualMachineSummary.HostAddress,
        HostLabel = string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel,
        HostName = virtualMachineSummary.HostName,
        HostType = (int) virtualMachineSummary.HostType,
        HostOperatingSystem = (int) virtualMachineSummary.HostOperatingSystem
      };
    }

    /// <summary>
    /// Builds a grid row from a summary record. A missing BackupSettingsSummary or
    /// BackupLocationsSummary is tolerated and gives defaults: 0, false, string.Empty, or the
    /// RetentionPolicies archive constants. BackupScheduleSummary and, for configured VMs, the
    /// three last-job info objects are read without checks and must be present. Job results, times
    /// and sizes are filled only when the VM is configured.
    /// </summary>
    public static SummaryVirtualMachineBrief MapVirtualMachine(VirtualMachineSummary virtualMachineSummary)
    {
      // Cmc is true only when the settings exist, hold a non-empty template version guid, and
      // report the template as Applied. The null-conditional operator makes missing settings read
      // as an empty guid, so the && stops before the status is read.
      SummaryVirtualMachineBrief summaryVirtualMachineBrief = new SummaryVirtualMachineBrief()
      {
        Cmc = !string.IsNullOrEmpty(virtualMachineSummary.BackupSettingsSummary?.CmcConfigurationTemplateVersionGuid) && virtualMachineSummary.BackupSettingsSummary.CmcConfigurationTemplateStatus == WelleRix.Contracts.Dto.Enums.Common.TemplateAppliedStatus.Applied,
        ClusterId = virtualMachineSummary.ClusterId,
        HostId = virtualMachineSummary.HostId,
        HostLabel = virtualMachineSummary.HostLabel,
        HostName = virtualMachineSummary.HostName,
        HostType = (int) virtualMachineSummary.HostType,
        VirtualMachineId = virtualMachineSummary.VirtualMachineId,
        VirtualMachineName = virtualMachineSummary.VirtualMachineName
      };
      // For a HyperVHostCluster host, the system id is put in front of the VM name; the host part
      // is the label, or the name when the label is empty. For example, system id "id7", VM "web",
      // label "" and host name "hv01" give "id7 - web (hv01)" on a Hyper-V cluster and "web
      // (hv01)" on any other host type.
      summaryVirtualMachineBrief.VirtualMachineFullyQualifiedName = string.Format("{0} ({1})", virtualMachineSummary.HostType == HostType.HyperVHostCluster ? (object) (virtualMachineSummary.VirtualMachineSystemId + " - " + virtualMachineSummary.VirtualMachineName) : (object) virtualMachineSummary.VirtualMachineName, string.IsNullOrEmpty(virtualMachineSummary.HostLabel)
        ? (object) virtualMachineSummary.HostName : (object) virtualMachineSummary.HostLabel);
      summaryVirtualMachineBrief.VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId;
      summaryVirtualMachineBrief.VirtualMachineType = (int) virtualMachineSummary.VirtualMachineType;
      // HasBackupLocation requires both a locations summary and a non-empty primary pool id. It
      // later decides whether BackupLocationLabel is set.
      summaryVirtualMachineBrief.HasBackupLocation = virtualMachineSummary.BackupLocationsSummary != null && !string.IsNullOrEmpty(virtualMachineSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId);
      summaryVirtualMachineBrief.HasOffsiteLocation = virtualMachineSummary.BackupLocationsSummary != null && virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && ((IEnumerable<string>) virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds).Any();
      // With no locations summary the pool id becomes string.Empty. With a summary present, the
      // stored value passes through as it is, which may be null.
      summaryVirtualMachineBrief.BackupLocationPoolId = virtualMachineSummary.BackupLocationsSummary != null ? virtualMachineSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId : string.Empty;
      // Each settings-derived field below falls back to 0 or false when BackupSettingsSummary is
      // null.
      summaryVirtualMachineBrief.RetentionDays = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.RetentionDays : 0;
      summaryVirtualMachineBrief.SecondaryRetentionDays = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionDays : 0;
      summaryVirtualMachineBrief.SecondaryRetentionIsImmutable = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.SecondaryRetentionIsImmutable : false;
      summaryVirtualMachineBrief.UseEncryption = virtualMachineSummary.BackupSettingsSummary != null && virtualMachineSummary.BackupSettingsSummary.UseEncryption;
      // Each stored schedule id becomes one item marked Assigned, in the order of
      // BackupScheduleIds; duplicate ids produce duplicate items. ToList materialises the
      // projection at once, so the brief does not depend on the summary's collection later.
      summaryVirtualMachineBrief.BackupSchedules = virtualMachineSummary.BackupScheduleSummary.BackupScheduleIds.Select<string, SummaryVirtualMachineBriefScheduleItem>((Func<string, SummaryVirtualMachineBriefScheduleItem>) (scheduleId => new SummaryVirtualMachineBriefScheduleItem()
      {
        Assigned = true,
        ScheduleId = scheduleId
      })).ToList<SummaryVirtualMachineBriefScheduleItem>();
      // In this overload the sandbox list is always empty; only the VirtualMachineBase overload
      // fills it from subscriptions.
      summaryVirtualMachineBrief.SandboxRestoreSettings = new List<SummaryVirtualMachineBriefScheduleItem>();
      // Unconfigured is the inverse of Configured and gates the whole job-history block further
      // down.
      summaryVirtualMachineBrief.Unconfigured = !virtualMachineSummary.Configured;
      summaryVirtualMachineBrief.MarkedForDeletion = virtualMachineSummary.MarkedForDeletion;
      summaryVirtualMachineBrief.CmcConfigurationTemplateStatus = virtualMachineSummary.BackupSettingsSummary != null ? (int) virtualMachineSummary.BackupSettingsSummary.CmcConfigurationTemplateStatus : 0;
      summaryVirtualMachineBrief.CmcConfigurationTemplateVersionGuid = virtualMachineSummary.BackupSettingsSummary?.CmcConfigurationTemplateVersionGuid;
      summaryVirtualMachineBrief.LastAttemptedTemplateAssignmentDate = Utilities.FormatDateTime(virtualMachineSummary.BackupSettingsSummary?.LastAttemptedTemplateAssignmentDate);
      summaryVirtualMachineBrief.GfsArchivalPolicy = virtualMachineSummary.BackupSettingsSummary != null ? (int) virtualMachineSummary.BackupSettingsSummary.GfsArchivalPolicy : 0;
      // When there are no settings, the weekly, monthly and yearly archive values come from the
      // RetentionPolicies defaults, not 0, while the policy itself above defaults to 0.
      summaryVirtualMachineBrief.GfsArchiveWeekly = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.GfsArchiveWeekly : RetentionPolicies.ArchiveWeekly;
      summaryVirtualMachineBrief.GfsArchiveMonthly = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.GfsArchiveMonthly : RetentionPolicies.ArchiveMonthly;
      summaryVirtualMachineBrief.GfsArchiveYearly = virtualMachineSummary.BackupSettingsSummary != null ? virtualMachineSummary.BackupSettingsSummary.GfsArchiveYearly : RetentionPolicies.ArchiveYearly;
      // Missing settings or a stored null CDP flag count as disabled, as in the backup settings brief.
      summaryVirtualMachineBrief.CdpEnabled = virtualMachineSummary.BackupSettingsSummary != null && virtualMachineSummary.BackupSettingsSummary.CdpEnabled.GetValueOrDefault();
      string verboseString;
      // "Not Set" is shown when settings are missing or the CDP flag is null or false. Only an
      // enabled CDP turns CdpFrequency into text through
      // VirtualMachineStateMapper.ToCdpVerboseString.
      if (virtualMachineSummary.BackupSettingsSummary == null || !virtualMachineSummary.BackupSettingsSummary.CdpEnabled.GetValueOrDefault())
        verboseString = "Not Set";
      else
        verboseString = VirtualMachineStateMapper.ToCdpVerboseString(virtualMachineSummary.BackupSettingsSummary.CdpFrequency);
      summaryVirtualMachineBrief.CdpVerboseString = verboseString;
      // BackupLocationLabel is taken from LastBackupLocation only when a primary pool exists;
      // otherwise it keeps the brief's default value.
      if (summaryVirtualMachineBrief.HasBackupLocation && virtualMachineSummary.BackupLocationsSummary != null)
        summaryVirtualMachineBrief.BackupLocationLabel = virtualMachineSummary.LastBackupLocation;
      summaryVirtualMachineBrief.OffsiteLocationPoolSummaries = new List<OffsiteLocationPoolSummary>();
      // One OffsiteLocationPoolSummary is added per secondary pool id, in list order, and every
      // entry gets the same LastOffsiteCopyLocation label. For example, ids ["p1","p2"] give two
      // entries that differ only in OffsiteLocationPoolId. The list stays empty when there are no
      // locations or no ids.
      if (virtualMachineSummary.BackupLocationsSummary != null && virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && ((IEnumerable<string>) virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds).Any<string>())
      {
        foreach (string offsiteLocationPoolId in virtualMachineSummary.BackupLocationsSummary.SecondaryBackupLocationPoolIds)
        {
          OffsiteLocationPoolSummary offsiteLocationPoolSummary = new OffsiteLocationPoolSummary()
          {
            OffsiteLocationLabel = virtualMachineSummary.LastOffsiteCopyLocation,
            OffsiteLocationPoolId = offsiteLocationPoolId
          };
          summaryVirtualMachineBrief.OffsiteLocationPoolSummaries.Add(offsiteLocationPoolSummary);
        }
      }
      // Job results, times and sizes are filled only for configured VMs; an unconfigured VM keeps
      // the brief's defaults for all of them. LastBackupInfo, LastOffsiteCopyInfo and
      // LastSecondOffsiteCopyInfo are read without null checks inside this block.
      if (!summaryVirtualMachineBrief.Unconfigured)
      {
        summaryVirtualMachineBrief.FirstOffsiteLocationPoolId = virtualMachineSummary.FirstOffsiteBackupLocationPoolId;
        summaryVirtualMachineBrief.SecondOffsiteLocationPoolId = virtualMachineSummary.SecondOffsiteBackupLocationPoolId;
        summaryVirtualMachineBrief.LastBackupResult = (int) virtualMachineSummary.LastBackupResult;
        summaryVirtualMachineBrief.LastBackupHasWarnings = virtualMachineSummary.LastBackupHasWarnings;
        summaryVirtualMachineBrief.LastBackupJobId = virtualMachineSummary.LastBackupInfo.JobId;
        summaryVirtualMachineBrief.LastOffsiteCopyResult = (int) virtualMachineSummary.LastOffsiteCopyResult;
        summaryVirtualMachineBrief.LastSecondOffsiteCopyResult = (int) virtualMachineSummary.LastSecondOffsiteCopyResult;
        summaryVirtualMachineBrief.LastOffsiteCopyHasWarnings = virtualMachineSummary.LastOffsiteHasWarnings;
        summaryVirtualMachineBrief.LastSecondOffsiteCopyHasWarnings = virtualMachineSummary.LastSecondOffsiteHasWarnings;
        summaryVirtualMachineBrief.LastOffsiteCopyJobId = virtualMachineSummary.LastOffsiteCopyInfo.JobId;
        summaryVirtualMachineBrief.LastSecondOffsiteCopyJobId = virtualMachineSummary.LastSecondOffsiteCopyInfo.JobId;
        // The grid class and text for each job come from JobMapper, based on the result enum and
        // its warnings flag. The text also takes the operation type: Backup here, and OffsiteCopy
        // for both offsite copies below.
        summaryVirtualMachineBrief.LastAttemptedBackupResultClass = JobMapper.MapGridLabel(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings);
        summaryVirtualMachineBrief.LastAttemptedBackupResultText = JobMapper.MapGridLabelText(virtualMachineSummary.LastBackupResult, virtualMachineSummary.LastBackupHasWarnings, JobOperationType.Backup);
        // The nullable attempt time is formatted together with the no-backups string resource. The
        // matching HasAttemptedBackup flag below is computed separately from HasValue.
        summaryVirtualMachineBrief.LastAttemptedBackupTime = Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedBackupTime, UiStrings.str_No_backups_taken);
        // A processed size of 0 gives "No Changes". A processed size at or above the original
        // shows the processed size alone. A smaller processed size shows both sizes: processed 400
        // and original 1000 fall into the last branch and give "<400 formatted> (Compressed from
        // <1000 formatted>)". The raw processed byte count is stored next to it.
        summaryVirtualMachineBrief.LastAttemptedBackupTransferSize = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize != 0L ? (virtualMachineSummary.LastAttemptedBackupProcessedTransferSize >= virtualMachineSummary.LastAttemptedBackupOriginalTransferSize ? Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupProcessedTransferSize) : string.Format("{0} (Compressed from {1})", (object) Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupProcessedTransferSize), (object) Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedBackupOriginalTransferSize))) : "No Changes";
        summaryVirtualMachineBrief.LastAttemptedBackupTransferSizeRaw = virtualMachineSummary.LastAttemptedBackupProcessedTransferSize;
        // The stored duration is a count of seconds. For example, 125 becomes a TimeSpan of 2
        // minutes 5 seconds before Utilities.FormatTimeSpanReadable formats it, and the raw 125 is
        // kept on the next line.
        summaryVirtualMachineBrief.LastAttemptedBackupDuration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds((double) virtualMachineSummary.LastAttemptedBackupDuration));
        summaryVirtualMachineBrief.LastAttemptedBackupDurationRaw = virtualMachineSummary.LastAttemptedBackupDuration;
        summaryVirtualMachineBrief.LastAttemptedBackupLocation = virtualMachineSummary.LastAttemptedBackupLocation;
        summaryVirtualMachineBrief.LastAttemptedOffsiteCopyResultClass = JobMapper.MapGridLabel(virtualMachineSummary.LastOffsiteCopyResult, virtualMachineSummary.LastOffsiteHasWarnings);
        summaryVirtualMachineBrief.LastAttemptedSecondOffsiteCopyResultClass = JobMapper.MapGridLabel(virtualMachineSummary.LastSecondOffsiteCopyResult, virtualMachineSummary.LastSecondOffsiteHasWarnings);
        summaryVirtualMachineBrief.LastAttemptedOffsiteCopyResultText = JobMapper.MapGridLabelText(virtualMachineSummary.LastOffsiteCopyResult, virtualMachineSummary.LastOffsiteHasWarnings, JobOperationType.OffsiteCopy);
        summaryVirtualMachineBrief.LastAttemptedSecondOffsiteCopyResultText = JobMapper.MapGridLabelText(virtualMachineSummary.LastSecondOffsiteCopyResult, virtualMachineSummary.LastSecondOffsiteHasWarnings, JobOperationType.OffsiteCopy);
        summaryVirtualMachineBrief.LastAttemptedOffsiteCopyTime = Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedOffsiteCopyTime, UiStrings.str_No_offsite_copies_taken);
        summaryVirtualMachineBrief.LastAttemptedSecondOffsiteCopyTime = Utilities.FormatDateTime(virtualMachineSummary.LastAttemptedSecondOffsiteCopyTime, UiStrings.str_No_offsite_copies_taken);
        // Both offsite copies use the same three-way size rule as the backup: 0 gives "No
        // Changes", processed at or above the original shows the processed size alone, and a
        // smaller processed size shows both sizes.
        summaryVirtualMachineBrief.LastAttemptedOffsiteCopyTransferSize = virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize != 0L ? (virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize >= virtualMachineSummary.LastAttemptedOffsiteCopyOriginalTransferSize ? Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize) : string.Format("{0} (Compressed from {1})", (object) Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize), (object) Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedOffsiteCopyOriginalTransferSize))) : "No Changes";
        summaryVirtualMachineBrief.LastAttemptedSecondOffsiteCopyTransferSize = virtualMachineSummary.LastAttemptedSecondOffsiteCopyProcessedTransferSize != 0L ? (virtualMachineSummary.LastAttemptedSecondOffsiteCopyProcessedTransferSize >= virtualMachineSummary.LastAttemptedSecondOffsiteCopyOriginalTransferSize ? Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedSecondOffsiteCopyProcessedTransferSize) : string.Format("{0} (Compressed from {1})", (object) Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedSecondOffsiteCopyProcessedTransferSize), (object) Utilities.FormatBytesReadable(virtualMachineSummary.LastAttemptedSecondOffsiteCopyOriginalTransferSize))) : "No Changes";
        summaryVirtualMachineBrief.LastAttemptedOffsiteCopyTransferSizeRaw = virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize;
        summaryVirtualMachineBrief.LastAttemptedSecondOffsiteCopyTransferSizeRaw = virtualMachineSummary.LastAttemptedSecondOffsiteCopyProcessedTransferSize;
        // Offsite durations, like the backup duration, are seconds converted through
        // TimeSpan.FromSeconds, with the raw seconds kept alongside.
        summaryVirtualMachineBrief.LastAttemptedOffsiteCopyDuration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds((double) virtualMachineSummary.LastAttemptedOffsiteCopyDuration));
        summaryVirtualMachineBrief.LastAttemptedSecondOffsiteCopyDuration = Utilities.FormatTimeSpanReadable(TimeSpan.FromSeconds((double) virtualMachineSummary.LastAttemptedSecondOffsiteCopyDuration));
        summaryVirtualMachineBrief.LastAttemptedOffsiteCopyDurationRaw = virtualMachineSummary.LastAttemptedOffsiteCopyDuration;
        summaryVirtualMachineBrief.LastAttemptedSecondOffsiteCopyDurationRaw = virtualMachineSummary.LastAttemptedSecondOffsiteCopyDuration;
        summaryVirtualMachineBrief.LastAttemptedOffsiteCopyLocation = virtualMachineSummary.LastAttemptedOffsiteCopyLocation;
        summaryVirtualMachineBrief.LastAttemptedSecondOffsiteCopyLocation = virtualMachineSummary.LastAttemptedSecondOffsiteCopyLocation;
        // The three last-successful times use string.Empty as their fallback and pass the same two
        // extra flags to Utilities.FormatDateTime.
        summaryVirtualMachineBrief.LastSuccessfulBackupTime = Utilities.FormatDateTime(virtualMachineSummary.LastBackupTime, string.Empty, false, true);
        summaryVirtualMachineBrief.LastSuccessfulOffsiteCopyTime = Utilities.FormatDateTime(virtualMachineSummary.LastOffsiteCopyTime, string.Empty, false, true);
        summaryVirtualMachineBrief.LastSuccessfulSecondOffsiteCopyTime = Utilities.FormatDateTime(virtualMachineSummary.LastSecondOffsiteCopyTime, string.Empty, false, true);
        // The Has* flags come straight from HasValue on the nullable times, so they stay correct
        // whatever text the formatter produces for a missing time.
        summaryVirtualMachineBrief.HasSuccessfulBackup = virtualMachineSummary.LastBackupTime.HasValue;
        summaryVirtualMachineBrief.HasSuccessfulOffsiteCopy = virtualMachineSummary.LastOffsiteCopyTime.HasValue;
        summaryVirtualMachineBrief.HasSuccessfulSecondOffsiteCopy = virtualMachineSummary.LastSecondOffsiteCopyTime.HasValue;
        summaryVirtualMachineBrief.HasAttemptedBackup = virtualMachineSummary.LastAttemptedBackupTime.HasValue;
        summaryVirtualMachineBrief.HasAttemptedOffsiteCopy = virtualMachineSummary.LastAttemptedOffsiteCopyTime.HasValue;
        summaryVirtualMachineBrief.HasAttemptedSecondOffsiteCopy = virtualMachineSummary.LastAttemptedSecondOffsiteCopyTime.HasValue;
        summaryVirtualMachineBrief.HasNextBackupTime = virtualMachineSummary.NextBackupTime.HasValue;
        summaryVirtualMachineBrief.HasNextOffsiteCopyTime = virtualMachineSummary.NextOffsiteCopyTime.HasValue;
        // Next-run times are formatted with their own "not scheduled" string resources, while the
        // total sizes are shown both formatted and raw.
        summaryVirtualMachineBrief.NextBackupTime = Utilities.FormatDateTime(virtualMachineSummary.NextBackupTime, UiStrings.str_No_backup_scheduled);
        summaryVirtualMachineBrief.TotalBackupSize = Utilities.FormatBytesReadable(virtualMachineSummary.TotalBackupSize);
        summaryVirtualMachineBrief.TotalBackupSizeRaw = virtualMachineSummary.TotalBackupSize;
        summaryVirtualMachineBrief.NextOffsiteCopyTime = Utilities.FormatDateTime(virtualMachineSummary.NextOffsiteCopyTime, UiStrings.str_No_offsite_copies_scheduled);
        summaryVirtualMachineBrief.TotalOffsiteCopySize = Utilities.FormatBytesReadable(virtualMachineSummary.TotalOffsiteCopySize);
        summaryVirtualMachineBrief.TotalSecondOffsiteCopySize = Utilities.FormatBytesReadable(virtualMachineSummary.TotalSecondOffsiteCopySize);
        summaryVirtualMachineBrief.TotalOffsiteCopySizeRaw = virtualMachineSummary.TotalOffsiteCopySize;
        summaryVirtualMachineBrief.TotalSecondOffsiteCopySizeRaw = virtualMachineSummary.TotalSecondOffsiteCopySize;
      }
      return summaryVirtualMachineBrief;
    }

    /// <summary>
    /// Returns null for a null summary; otherwise it builds the replication row. The fully
    /// qualified name uses the same rule as MapVirtualMachine, built by concatenation: system id
    /// "id7", VM "web" and label "Lab" on a HyperVHostCluster give "id7 - web (Lab)".
    /// ReplicationPaused is always false here. A missing CdpFrequency makes both
    /// CdpFrequencyMinutes and CdpFrequency 0. A present value fills minutes through
    /// VirtualMachineStateMapper.ToCdpFrequency and CdpFrequency with the enum's int value.
    /// </summary>
    public static SummaryVirtualMachineReplicationBrief MapVirtualMachineReplciationSummary(VirtualMachineReplicationSummary virtualMachineSummary)
    {
      if (virtualMachineSummary == null)
        return (SummaryVirtualMachineReplicationBrief) null;
      return new SummaryVirtualMachineReplicationBrief()
      {
        ClusterId = virtualMachineSummary.ClusterId,
        HostId = virtualMachineSummary.HostId,
        HostLabel = virtualMachineSummary.HostLabel,
        HostName = virtualMachineSummary.HostName,
        HostType = (int) virtualMachineSummary.HostType,
        HostOperatingSystemType = (int) virtualMachineSummary.HostOperatingSystemType,
        VirtualMachineId = virtualMachineSummary.VirtualMachineId,
        VirtualMachineName = virtualMachineSummary.VirtualMachineName,
        VirtualMachineFullyQualifiedName = (virtualMachineSummary.HostType == HostType.HyperVHostCluster ? virtualMachineSummary.VirtualMachineSystemId + " - " + virtualMachineSummary.VirtualMachineName : virtualMachineSummary.VirtualMachineName) + " (" + (string.IsNullOrEmpty(virtualMachineSummary.HostLabel) ? virtualMachineSummary.HostName : virtualMachineSummary.HostLabel) + ")",
        VirtualMachineSystemId = virtualMachineSummary.VirtualMachineSystemId,
        BootStatus = (int) virtualMachineSummary.BootStatus,
        BootedVmId = virtualMachineSummary.BootedVmId,
        LastReplicationJobId = virtualMachineSummary.LastReplicationJobId,
        LastReplicationResult = (int) virtualMachineSummary.LastReplicationResult,
        LastReplicationTime = virtualMachineSummary.LastReplicationTime,
        LastSuccessfulReplicationTime = virtualMachineSummary.LastSuccessfulReplicationTime,
        ReplicationAosAccountId = virtualMachineSummary.ReplicationAosAccountId,
        ReplicationAosUsername = virtualMachineSummary.ReplicationAosUsername,
        ReplicationTargetHostId = virtualMachineSummary.ReplicationTargetHostId,
        ReplicationPaused = false,
        Id = virtualMachineSummary.Id,
        HasReplication = virtualMachineSummary.HasReplication,
        CdpEnabled = virtualMachineSummary.CdpEnabled,
        CdpFrequencyMinutes = !virtualMachineSummary.CdpFrequency.HasValue ? 0 : VirtualMachineStateMapper.ToCdpFrequency(virtualMachineSummary.CdpFrequency.Value),
        CdpFrequency = !virtualMachineSummary.CdpFrequency.HasValue ? 0 : (int) virtualMachineSummary.CdpFrequency.Value
      };
    }

    /// <summary>
    /// Builds a row from a VirtualMachineBase instead of a summary. It sets no cluster, host type,
    /// host name or job history. The fully qualified name is always "name (hostLabel)", without the
    /// Hyper-V system-id prefix. Schedule and sandbox membership is found by scanning every VM list
    /// in the two dictionaries, and a null dictionary simply leaves its list empty. virtualMachine
    /// itself must be non-null.
    /// </summary>
    public static SummaryVirtualMachineBrief MapVirtualMachine(VirtualMachineBase virtualMachine, string hostLabel, Dictionary<global::Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule, List<VirtualMachineBase>> scheduleSubscriptions, Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> sandboxSubscriptions)
    {
      // Cmc follows the same rule as the summary overload, a non-empty guid with the Applied
      // status, but it checks the Vmb TemplateAppliedStatus enum. HasOffsiteLocation needs a
      // non-null list that holds at least one id.
      SummaryVirtualMachineBrief summaryVirtualMachineBrief = new SummaryVirtualMachineBrief()
      {
        Cmc = !string.IsNullOrEmpty(virtualMachine.BackupSettings?.CmcConfigurationTemplateVersionGuid) && virtualMachine.BackupSettings.CmcConfigurationTemplateStatus == global::Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus.Applied,
        HostId = virtualMachine.HostId,
        VirtualMachineId = virtualMachine.ID,
        VirtualMachineName = virtualMachine.VirtualMachineName,
        VirtualMachineFullyQualifiedName = string.Format("{0} ({1})", (object) virtualMachine.VirtualMachineName, (object) hostLabel),
        VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
        VirtualMachineType = (int) virtualMachine.VirtualMachineType,
        HasBackupLocation = !string.IsNullOrEmpty(virtualMachine.PrimaryBackupLocationId),
        HasOffsiteLocation = virtualMachine.SecondaryBackupLocationsIds != null && ((IEnumerable<string>) virtualMachine.SecondaryBackupLocationsIds).Any<string>(),
        BackupLocationPoolId = virtualMachine.PrimaryBackupLocationId,
        BackupSchedules = new List<SummaryVirtualMachineBriefScheduleItem>(),
        SandboxRestoreSettings = new List<SummaryVirtualMachineBriefScheduleItem>(),
        CmcConfigurationTemplateVersionGuid = virtualMachine.BackupSettings?.CmcConfigurationTemplateVersionGuid,
        CmcConfigurationTemplateStatus = virtualMachine.BackupSettings != null ? (int) virtualMachine.BackupSettings.CmcConfigurationTemplateStatus : 0,
        LastAttemptedTemplateAssignmentDate = Utilities.FormatDateTime(virtualMachine.BackupSettings?.LastAttemptedTemplateAssignmentDate)
      };
      // Unlike the summary overload, these offsite entries carry only the pool id and no location
      // label. The list stays empty unless HasOffsiteLocation is true, and that check also
      // protects the loop from a null id list.
      summaryVirtualMachineBrief.OffsiteLocationPoolSummaries = new List<OffsiteLocationPoolSummary>();
      if (summaryVirtualMachineBrief.HasOffsiteLocation)
      {
        foreach (string offsiteLocationPoolId in virtualMachine.SecondaryBackupLocationsIds)
        {
          OffsiteLocationPoolSummary offsiteLocationPoolSummary = new OffsiteLocationPoolSummary()
          {
            OffsiteLocationPoolId = offsiteLocationPoolId
          };
          summaryVirtualMachineBrief.OffsiteLocationPoolSummaries.Add(offsiteLocationPoolSummary);
        }
      }
      // A schedule is added once for every time this VM's ID appears in that schedule's list. For
      // example, schedule A listing [vm1, vm2] and schedule B listing [vm2] give vm2 two items,
      // with A.ID and B.ID. Items follow the dictionary's enumeration order, and a VM listed twice
      // under one schedule gets two items.
      if (scheduleSubscriptions != null)
      {
        foreach (KeyValuePair<global::Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule, List<VirtualMachineBase>> scheduleSubscription in scheduleSubscriptions)
        {
          foreach (VirtualMachineBase virtualMachineBase in scheduleSubscription.Value)
          {
            // VMs are matched by ID with ==, not by reference, so a different instance with the
            // same ID still counts. Each item is marked Assigned and not Changed.
            if (virtualMachineBase.ID == virtualMachine.ID)
              summaryVirtualMachineBrief.BackupSchedules.Add(new SummaryVirtualMachineBriefScheduleItem()
              {
                Assigned = true,
                Changed = false,
                ScheduleId = scheduleSubscription.Key.ID
              });
          }
        }
      }
      // Sandbox restore settings use the same scan-and-match rule as schedules, and each matching
      // setting's ID becomes an Assigned, unchanged item.
      if (sandboxSubscriptions != null)
      {
        foreach (KeyValuePair<SandboxRestoreSetting, List<VirtualMachineBase>> sandboxSubscription in sandboxSubscriptions)
        {
          foreach (VirtualMachineBase virtualMachineBase in sandboxSubscription.Value)
          {
            if (virtualMachineBase.ID == virtualMachine.ID)
              summaryVirtualMachineBrief.SandboxRestoreSettings.Add(new SummaryVirtualMachineBriefScheduleItem()
              {
                Assigned = true,
                Changed = false,
                ScheduleId = sandboxSubscription.Key.ID
              });
          }
        }
      }
      return summaryVirtualMachineBrief;
    }
  }
}
