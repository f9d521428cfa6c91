/*
 * Carries one sandbox restore setting between service and UI as a data contract. It holds the
 * setting's schedule (primary and secondary days, start time, type, day of month) and a preview
 * list. Its restore target is given either as a configured host by id, name and label, or as an
 * unconfigured host with address, credentials, ports and SSO address. It also carries the virtual
 * machines the setting covers and UI flags. It has no logic: the constructor only seeds the
 * collections, so a fresh instance can be filled without null checks.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  
  #region UI.Mod
  #endregion

  [DataContract]
  public class SandboxRestoreSettingBrief
  {
    #region Serializable Properties

    /* Globals */
    [DataMember]
    public string Id { get; set; }

    [DataMember]
    public string BackupScheduleId { get; set; }

    [DataMember]
    public string Label { get; set; }

    [DataMember]
    public string PrimaryLabel { get; set; }

    [DataMember]
    public string SecondaryLabel { get; set; }

    [DataMember]
    public bool Selected { get; set; }

    [DataMember]
    public List<string> PrimaryDays { get; set; }

    [DataMember]
    public List<string> SecondaryDays { get; set; }

    [DataMember]
    public string StartTime { get; set; }

    [DataMember]
    public string ScheduleType { get; set; }

    [DataMember]
    public bool Enabled { get; set; }

    [DataMember]
    public int DayOfMonth { get; set; }

    [DataMember]
    public bool SecondaryMonthly { get; set; }

    [DataMember]
    public List<string> Preview { get; set; }

    [DataMember]
    public string RestoreToHostId { get; set; }

    [DataMember]
    public string RestoreToHostName { get; set; }

    [DataMember]
    public string RestoreToHostLabel { get; set; }
    
    [DataMember]
    public string RestoreToUnconfiguredHostAddress { get; set; }

    [DataMember]
    public string RestoreToUnconfiguredHostLabel { get; set; }

    [DataMember]
    public string RestoreToUnconfiguredHostAuthToken { get; set; }

    [DataMember]
    public string RestoreToUnconfiguredHostName { get; set; }

    [DataMember]
    public string RestoreToUnconfiguredCredentialsId { get; set; }

    [DataMember]
    public string RestoreToUnconfiguredDomain { get; set; }

    [DataMember]
    public string RestoreToUnconfiguredUsername { get; set; }

    [DataMember]
    public string RestoreToUnconfiguredPassword { get; set; }

    /// <summary>
    /// Ports of the unconfigured host, held as integers in a list rather than as a single value.
    /// </summary>
    [DataMember]
    public List<int> RestoreToUnconfiguredPorts { get; set; }

    [DataMember]
    public string RestoreToUnconfiguredSsoAddress { get; set; }

    [DataMember]
    public string VirtualMachineDbId { get; set; }

    [DataMember]
    public string Comments { get; set; }

    [DataMember]
    public string RestoreToLocation { get; set; }

    [DataMember]
    public string RestoreToDatastore { get; set; }

    [DataMember]
    public string SandboxRestoreType { get; set; }

    [DataMember]
    public int AutoDelayDays { get; set; }

    [DataMember]
    public int SubscriberCount { get; set; }

    /// <summary>
    /// Uses the same SummaryVirtualMachineBrief type that host summaries use, so one virtual
    /// machine shape serves both.
    /// </summary>
    [DataMember] 
    public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }

    [DataMember] 
    public bool MarkedForDeletion { get; set; }

    [DataMember] 
    public bool MarkedForEdit { get; set; }

    [DataMember] 
    public bool FilteredOut { get; set; }

    [DataMember] 
    public int HostType { get; set; }

    /// <summary>
    /// Starts every list empty and SubscriberCount at zero (the same value an int gets by default),
    /// so callers can add to PrimaryDays, SecondaryDays, Preview and VirtualMachines at once. A
    /// DataContractSerializer does not run constructors, so these lists come back null when a
    /// payload omits them.
    /// </summary>
    public SandboxRestoreSettingBrief()
    {
      PrimaryDays = new List<string>();
      SecondaryDays = new List<string>();
      Preview = new List<string>();
      SubscriberCount = 0;      
      VirtualMachines = new List<SummaryVirtualMachineBrief>();
      
    }
    #endregion
  }  
}
