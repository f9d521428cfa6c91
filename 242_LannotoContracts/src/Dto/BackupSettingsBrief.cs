namespace Lannoto.Contracts.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  using System.Xml.Serialization;
  using Lannoto.Vmb.SharedContracts.Data.Cdp;

  /// <summary>
  /// Per-machine backup settings layered on the machine fields from VirtualMachineBrief. All
  /// members serialize by name, so renaming breaks existing consoles.
  /// </summary>
  [DataContract]
  public class BackupSettingsBrief : VirtualMachineBrief
  {
    /// <summary>
    ///   The ReverseDeltaResetCount
    /// </summary>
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
    public int VssAgentStatus { get; set; }

    [DataMember]
    public string VssAgentDomain { get; set; }

    /// <summary>
    ///   The VssAgentUsername.
    /// </summary>
    [DataMember]
    public string VssAgentUsername { get; set; }

    /// <summary>
    ///   The VssAgentPassword.
    /// </summary>
    [DataMember]
    public string VssAgentPassword { get; set; }

    [DataMember]
    public string VssAgentStatusTag { get; set; }

    /// <summary>
    ///   The VssAgentStatusDescription.
    /// </summary>
    [DataMember]
    public string VssAgentStatusDescription { get; set; }

    /// <summary>
    ///   Gets or sets the retention days.
    /// </summary>
    [DataMember]
    public int RetentionDays { get; set; }

    [DataMember]
    public string RetentionDaysLabel { get; set; }

    /// <summary>
    ///   Gets or sets the secondary retention days.
    /// </summary>
    [DataMember]
    public int SecondaryRetentionDays { get; set; }

    [DataMember]
    public string SecondaryRetentionDaysLabel { get; set; }

    /// <summary>
    /// This list is non-null only on instances created in code. A deserialized object gets null
    /// here if the payload omits it.
    /// </summary>
    [DataMember]
    public List<string> ExcludedVirtualDiskList { get; set; }

    /// <summary>
    ///   True if cbt is enabled for this virtual machine.
    /// </summary>
    [DataMember]
    public bool CbtEnabled { get; set; }

    [DataMember]
    public bool AutoEnableCbt { get; set; }

    [DataMember]
    public bool Reset { get; set; }

    [DataMember]
    public bool DedupEnabled { get; set; }

    /// <summary>
    ///   The InitialUseEncryption.
    /// </summary>
    [DataMember]
    public bool InitialUseEncryption { get; set; }

    /// <summary>
    /// The Initial* values sit alongside UseEncryption and DedupEnabled, so both the starting and
    /// the current setting travel together. Keep each pair consistent when changing either member.
    /// </summary>
    [DataMember]
    public bool InitialDedupEnabled { get; set; }

    /// <summary>
    /// Plain int on the wire. The meaning of each value is defined outside this type.
    /// </summary>
    [DataMember] public int BackupVersionFormat { get; set; }

    [DataMember] public bool BackupVersionFormatToggled { get; set; }

    [DataMember]
    public string CmcConfigurationTemplateVersionGuid { get; set; }

    [DataMember]
    public int CmcConfigurationTemplateStatus { get; set; }

    [DataMember]
    public string LastAttemptedTemplateAssignmentDate { get; set; }

    [DataMember]
    public bool DataVerificationEnabled { get; set; }

    /// <summary>
    ///   Gets or sets whether CDP is enabled for this virtual machine.
    /// </summary>
    [DataMember]
    public bool CdpEnabled { get; set; }

    /// <summary>
    ///   Gets or sets the CDP frequency.
    /// </summary>
    [DataMember]
    public CdpMaxFrequency CdpFrequency { get; set; }

    /// <summary>
    ///   Gets or sets the CDP app consistency.
    /// </summary>
    [DataMember]
    public CdpAppConsistency CdpAppConsistency { get; set; }

    /// <summary>
    ///   Gets or sets the GfsArchivalPolicy the VM
    /// </summary>
    [DataMember]
    public int GfsArchivalPolicy { get; set; }

    /// <summary>
    ///   The GfsArchiveWeekly.
    /// </summary>
    [DataMember]
    public int GfsArchiveWeekly { get; set; }

    /// <summary>
    ///   The GfsArchiveMonthly.
    /// </summary>
    [DataMember]
    public int GfsArchiveMonthly { get; set; }

    /// <summary>
    ///   The GfsArchiveYearly.
    /// </summary>
    [DataMember]
    public int GfsArchiveYearly { get; set; }

    /// <summary>
    ///   The ReplicationEnabled.
    /// </summary>
    [DataMember]
    public bool ReplicationEnabled { get; set; }

    /// <summary>
    ///   The ReplicationActive.
    /// </summary>
    [DataMember]
    public bool ReplicationActive { get; set; }

    /// <summary>
    /// Is this VM using the primary location
    /// </summary>
    [DataMember]
    public bool HasPrimaryLocation { get; set; }

    /// <summary>
    /// Sets CbtEnabled to true only on construction. Deserialization skips this constructor, so a
    /// payload without CbtEnabled leaves it false, not true.
    /// </summary>
    public BackupSettingsBrief()
    {
      this.ExcludedVirtualDiskList = new List<string>();
      this.CbtEnabled = true;
    }
  }
}
