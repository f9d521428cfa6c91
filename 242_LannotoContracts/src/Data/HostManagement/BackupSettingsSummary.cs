using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.Enums.Common;
using CdpAppConsistency = Lannoto.Vmb.SharedContracts.Data.Cdp.CdpAppConsistency;
using CdpMaxFrequency = Lannoto.Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency;
using TemplateAppliedStatus = WelleRix.Contracts.Dto.Enums.Common.TemplateAppliedStatus;

namespace Lannoto.Contracts.Data.HostManagement
{
  /// <summary>
  /// Used for connecting to the svc store hostmanagement service and for working in the Client.
  /// At the time of writing only has fields that Client requires but we are passing all fields to svc for consistency. Can add extra fields if needed. Maybe all fields is too much, unknown at time of writing.
  /// </summary>
  public class BackupSettingsSummary
  {
    /// <summary>
    /// This class has no DataContract attribute, so its DataMember attributes do not govern
    /// DataContractSerializer output.
    /// </summary>
    public BackupSettingsSummary()
    {
      ExcludedVirtualDiskList = new List<string>();
    }

    [DataMember]
    public string VirtualMachineId { get; set; }

    [DataMember]
    public int ReverseDeltaResetCount { get; set; }

    [DataMember]
    public int ReverseDelta { get; set; }

    [DataMember]
    public bool UseCompression { get; set; }

    [DataMember]
    public bool UseEncryption { get; set; }

    [DataMember]
    public bool BackupIsos { get; set; }

    [DataMember]
    public bool FailOnIsos { get; set; }

    [DataMember]
    public bool SkipVss { get; set; }

    [DataMember]
    public bool TruncateLogs { get; set; }

    [DataMember]
    public VssAgentStatus VssAgentStatus { get; set; }

    [DataMember]
    public int RetentionDays { get; set; }

    [DataMember]
    public int SecondaryRetentionDays { get; set; }

    [DataMember]
    public bool SecondaryRetentionIsImmutable { get; set; }

    [DataMember]
    public List<string> ExcludedVirtualDiskList { get; set; }

    [DataMember]
    public bool CbtEnabled { get; set; }

    [DataMember]
    public bool AutoEnableCbt { get; set; }

    [DataMember]
    public BackupVersionFormat BackupVersionFormat { get; set; }

    [DataMember]
    public bool DedupEnabled { get; set; }

    [DataMember]
    public string CmcConfigurationTemplateVersionGuid { get; set; }

    /// <summary>
    /// This date is null when no template assignment has been attempted.
    /// </summary>
    [DataMember]
    public DateTime? LastAttemptedTemplateAssignmentDate { get; set; }

    [DataMember]
    public TemplateAppliedStatus CmcConfigurationTemplateStatus { get; set; }

    /// <summary>
    /// Data verification
    /// </summary>
    [DataMember]
    public bool DataVerificationEnabled { get; set; }

    /// <summary>
    /// Continuous data protection settings:
    /// Boolean flag to enable/disable CDP on virtual machine,
    /// frequency/max time between cdp instances,
    /// indicator of cdp application consistency
    /// </summary>
    [DataMember]
    public bool? CdpEnabled { get; set; }

    [DataMember]
    public CdpMaxFrequency CdpFrequency { get; set; }

    [DataMember]
    public CdpAppConsistency CdpAppConsistency { get; set; }

    #region GFS policy
    [DataMember]
    public GfsArchivalPolicy GfsArchivalPolicy { get; set; }


    /// <summary>
    /// These are counts for the weekly, monthly and yearly GFS archives.
    /// </summary>
    [DataMember]
    public int GfsArchiveWeekly { get; set; }
    [DataMember]
    public int GfsArchiveMonthly { get; set; }
    [DataMember]
    public int GfsArchiveYearly { get; set; }
    #endregion

    #region Replication

    /// <summary>
    /// Null means the value was not set, which differs from false for both replication flags.
    /// </summary>
    [DataMember]
    public bool? ReplicationEnabled { get; set; }

    [DataMember]
    public bool? ReplicationActive { get; set; }

    [DataMember]
    public string ReplicationTargetHostId { get; set; }
    #endregion
  }
}
