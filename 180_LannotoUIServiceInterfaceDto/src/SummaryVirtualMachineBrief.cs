/*
 * Describes a virtual machine as the UI sees it, along with the small record that links it to one
 * schedule or sandbox restore setting. SummaryVirtualMachineBrief carries identity, primary and
 * offsite backup locations, retention days and the schedule links. It also carries last-result
 * status for backup and offsite copy, each as display strings paired with raw long values, plus
 * progress and UI flags for filtering, selection and pending changes. Only HasBackupSchedule and
 * HasSandboxRestoreSettings hold logic. Both are computed from the link lists and carry no
 * DataMember, so they are not serialized and are recomputed from whatever lists arrive.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Collections.Generic; 
  using System.Linq;
  using System.Runtime.Serialization;
  
  #region UI.Mod
  #endregion

  /// <summary>
  /// Links a virtual machine to one schedule or restore setting by ScheduleId. The same type fills
  /// both BackupSchedules and SandboxRestoreSettings, and Assigned is the field the two Has
  /// properties test.
  /// </summary>
  [DataContract]
  public class SummaryVirtualMachineBriefScheduleItem
  {
    [DataMember]
    public string ScheduleId { get; set; }

    [DataMember]
    public bool Assigned { get; set; }

    [DataMember] 
    public bool Changed { get; set; }
  }


  /// <summary>
  /// Has no constructor, so both link lists start null and every flag starts false.
  /// </summary>
  [DataContract]
  public class SummaryVirtualMachineBrief
  {
    #region Serializable Properties

    /* Globals */
    [DataMember]
    public string ClusterId { get; set; }

    [DataMember]
    public string HostId { get; set; }

    [DataMember] 
    public int HostType { get; set; }

    [DataMember]
    public string HostName { get; set; }

    [DataMember]
    public string HostLabel { get; set; }

    [DataMember]
    public string VirtualMachineSystemId { get; set; }

    [DataMember]
    public string VirtualMachineId { get; set; }

    [DataMember]
    public int VirtualMachineType { get; set; }

    [DataMember]
    public string VirtualMachineName { get; set; }

    [DataMember]
    public string VirtualMachineFullyQualifiedName { get; set; }

    /* Primary backup */
    [DataMember] 
    public bool HasBackupLocation { get; set; }

    [DataMember] 
    public string BackupLocationPoolId { get; set; }

    [DataMember] 
    public string BackupLocationLabel { get; set; }

    /* Offsite backup */
    [DataMember] 
    public bool HasOffsiteLocation { get; set; }

    [DataMember] 
    public string OffsiteLocationPoolId { get; set; }

    [DataMember] 
    public string OffsiteLocationLabel { get; set; }


    /* Retention */
    [DataMember] 
    public int RetentionDays { get; set; }

    [DataMember] 
    public int SecondaryRetentionDays { get; set; }

    /* Schedules */
    [DataMember] 
    public List<SummaryVirtualMachineBriefScheduleItem> BackupSchedules { get; set; }

    /// <summary>
    /// True when any link in BackupSchedules has Assigned set. A null list is treated as empty,
    /// giving false rather than throwing. Example: links [{A, false}, {B, true}] give true, while
    /// [] or [{A, false}] give false.
    /// </summary>
    public bool HasBackupSchedule
    {
      get
      {
        return (BackupSchedules ?? new List<SummaryVirtualMachineBriefScheduleItem>()).Any(item => item.Assigned);
      }
    }

    /* Sandbox Restore Settings */
    [DataMember]
    public List<SummaryVirtualMachineBriefScheduleItem> SandboxRestoreSettings { get; set; }

    /// <summary>
    /// Applies the same rule as HasBackupSchedule to SandboxRestoreSettings; the list is read on
    /// each call, so the result follows any change to it.
    /// </summary>
    public bool HasSandboxRestoreSettings
    {
      get
      {
        return (SandboxRestoreSettings ?? new List<SummaryVirtualMachineBriefScheduleItem>()).Any(item => item.Assigned);
      }
    }

    [DataMember] 
    public bool Unconfigured { get; set; }

    [DataMember] 
    public bool MarkedForDeletion { get; set; }

    /* Status details, indication and sensors */
    [DataMember] 
    public int LastBackupResult { get; set; }

    [DataMember] 
    public bool LastBackupHasWarnings { get; set; }

    [DataMember]
    public string LastBackupJobId { get; set; }

    [DataMember] 
    public int LastOffsiteCopyResult { get; set; }

    [DataMember] 
    public bool LastOffsiteCopyHasWarnings { get; set; }
    
    [DataMember]
    public string LastOffsiteCopyJobId { get; set; }

    /* Primary backup status detail */
    [DataMember] 
    public string LastAttemptedBackupResultClass { get; set; }

    [DataMember] 
    public string LastAttemptedBackupResultText { get; set; }

    [DataMember] 
    public string LastAttemptedBackupTime { get; set; }

    [DataMember] 
    public string LastAttemptedBackupTransferSize { get; set; }

    [DataMember] 
    public string LastAttemptedBackupDuration { get; set; }

    /// <summary>
    /// Raw long counterparts of the formatted transfer size and duration strings above; both forms
    /// are set separately and nothing here keeps them in step.
    /// </summary>
    [DataMember] 
    public long LastAttemptedBackupTransferSizeRaw { get; set; }

    [DataMember] 
    public long LastAttemptedBackupDurationRaw { get; set; }

    [DataMember] 
    public string LastAttemptedBackupLocation { get; set; }

    [DataMember] 
    public string NextBackupTime { get; set; }

    [DataMember] 
    public string TotalBackupSize { get; set; }

    [DataMember] 
    public long TotalBackupSizeRaw { get; set; }

    [DataMember] 
    public string LastSuccessfulBackupTime { get; set; }

    [DataMember] 
    public bool HasSuccessfulBackup { get; set; }


    /* Flags for whether or not to show certain information */
    [DataMember] 
    public bool HasAttemptedBackup { get; set; }

    /// <summary>
    /// Like HasAttemptedBackup, this is a flag separate from the value it guards (NextBackupTime);
    /// the sender must set both.
    /// </summary>
    [DataMember] 
    public bool HasNextBackupTime { get; set; }

    /* Offsite copy status detail */
    [DataMember] 
    public string LastAttemptedOffsiteCopyResultClass { get; set; }

    [DataMember] 
    public string LastAttemptedOffsiteCopyResultText { get; set; }

    [DataMember] 
    public string LastAttemptedOffsiteCopyTime { get; set; }

    [DataMember] 
    public string LastAttemptedOffsiteCopyTransferSize { get; set; }

    [DataMember] 
    public string LastAttemptedOffsiteCopyDuration { get; set; }

    /// <summary>
    /// The same raw-versus-display split as the primary backup fields, applied to the offsite copy.
    /// </summary>
    [DataMember] 
    public long LastAttemptedOffsiteCopyTransferSizeRaw { get; set; }

    [DataMember] 
    public long LastAttemptedOffsiteCopyDurationRaw { get; set; }

    [DataMember] 
    public string LastAttemptedOffsiteCopyLocation { get; set; }

    [DataMember] 
    public string NextOffsiteCopyTime { get; set; }

    [DataMember] 
    public string TotalOffsiteCopySize { get; set; }

    [DataMember] 
    public long TotalOffsiteCopySizeRaw { get; set; }

    [DataMember] 
    public string LastSuccessfulOffsiteCopyTime { get; set; }

    [DataMember] 
    public bool HasSuccessfulOffsiteCopy { get; set; }

    /* Flags for whether or not to show certain information */
    [DataMember] 
    public bool HasAttemptedOffsiteCopy { get; set; }

    [DataMember] 
    public bool HasNextOffsiteCopyTime { get; set; }

    /// <summary>
    /// Set independently of ProgressText and CurrentJobId, which sit below it.
    /// </summary>
    [DataMember] 
    public bool HasProgress { get; set; }

    /* Progress */
    [DataMember] 
    public string ProgressText { get; set; }

    [DataMember]
    public string CurrentJobId { get; set; }

    /* Filtering and selection */
    [DataMember] 
    public bool FilteredOut { get; set; }

    [DataMember] 
    public bool Assignable { get; set; }

    [DataMember] 
    public bool Selected { get; set; }

    /* Preview */
    [DataMember] 
    public bool Preview { get; set; }

    /* Changes */
    [DataMember] 
    public bool HasChanges { get; set; }

    /// <summary>
    /// Three separate unassignment marks, one general and one each for primary and offsite; they
    /// are plain booleans and nothing here checks them against each other.
    /// </summary>
    [DataMember] 
    public bool MarkedForUnassignment { get; set; }

    [DataMember] 
    public bool MarkedForPrimaryUnassignment { get; set; }

    [DataMember] 
    public bool MarkedForOffsiteUnassignment { get; set; }

    [DataMember] 
    public bool UseEncryption { get; set; }

    #endregion    
  }
}
