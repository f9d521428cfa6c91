/*
 * Holds what the UI needs to restore one virtual machine. This covers identity, host and
 * repository, encryption hashes, and the backup versions to choose from. It also covers the chosen
 * version and its decryption key, plus the chosen destination host, path, datastore and name.
 * Restore status and flags for selection, filtering, lock state and overwrite permission come with
 * it. The constructor gives most strings and lists a non-null start, so a fresh instance can be
 * shown before it is filled.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  
  #region UI.Mod

  #endregion

  [DataContract]
  public class VirtualMachineRestoreDetailsBrief
  {
    #region Serializable Properties

    /* Globals */
    [DataMember]
    public string VirtualMachineDbId { get; set; }

    [DataMember]
    public string VirtualMachineSystemId { get; set; }

    [DataMember]
    public string UserId { get; set; }

    [DataMember]
    public string ClusterId { get; set; }

    [DataMember]
    public string HostId { get; set; }

    [DataMember]
    public string HostLabel { get; set; }

    [DataMember] 
    public int HostType { get; set; }

    [DataMember]
    public string RepositoryId { get; set; }
    
    [DataMember]
    public string VirtualMachineName { get; set; }

    [DataMember]
    public string EcHash { get; set; }

    [DataMember]
    public string ActiveEcHashInKeyStore { get; set; }

    [DataMember]
    public string SourcePath { get; set; }

    [DataMember]
    public bool IsLocked { get; set; }
    
    [DataMember]
    public List<BackupVersionBrief> Versions { get; set; }

    [DataMember] 
    public int RestoreStatus { get; set; }

    [DataMember] 
    public int LatestBackupResult { get; set; }

    [DataMember] 
    public bool AllowRestoreOverwrite { get; set; }

    [DataMember] 
    public int VmDisallowRestoreReason { get; set; }

    [DataMember]
    public bool Selected { get; set; }

    [DataMember]
    public bool FilteredOut { get; set; }

    [DataMember]
    public bool LoadDecryptionKeyFromConfig { get; set; }

    [DataMember]
    public bool ShowDecryptionKeyPrompt { get; set; }

    [DataMember]
    public string SelectedRestoreVersionKey { get; set; }

    [DataMember] 
    public BackupVersionBrief SelectedRestoreVersion { get; set; }

    [DataMember]
    public string SelectedRestoreVersionDecrytionKey { get; set; }

    [DataMember] 
    public string SelectedDestinationHostId { get; set; }

    [DataMember] 
    public string SelectedDestinationPath { get; set; }

    [DataMember]
    public List<string> AvailableDatastores { get; set; }

    [DataMember] 
    public string SelectedDestinationDatastore { get; set; }

    [DataMember] 
    public string RestoreAs { get; set; }

    [DataMember] 
    public bool DisableNicCard { get; set; } 

    /// <summary>
    /// Most strings start empty and the lists start empty. DisableNicCard starts true, and
    /// VmDisallowRestoreReason starts at 2 rather than the int default 0. VirtualMachineDbId,
    /// VirtualMachineSystemId, ClusterId, HostId, HostLabel, SelectedDestinationHostId and
    /// SelectedDestinationDatastore are not set and stay null.
    /// </summary>
    public VirtualMachineRestoreDetailsBrief()
    {
      VirtualMachineName = "";
      Versions = new List<BackupVersionBrief>();
      AllowRestoreOverwrite = false;
      
      UserId = string.Empty;
      RepositoryId = string.Empty;
      EcHash = string.Empty;
      ActiveEcHashInKeyStore = string.Empty;
      SourcePath = string.Empty;

      RestoreStatus = 0;
      VmDisallowRestoreReason = 2;

      Selected = false;
      FilteredOut = false;

      ShowDecryptionKeyPrompt = false;
      SelectedRestoreVersionKey = string.Empty;
      // Starts as a blank BackupVersionBrief rather than null, so it can be dereferenced before a
      // version is picked.
      SelectedRestoreVersion = new BackupVersionBrief();
      SelectedRestoreVersionDecrytionKey = string.Empty;

      RestoreAs = string.Empty;
      DisableNicCard = true;

      LoadDecryptionKeyFromConfig = false;

      // Starts as a fixed local Windows path rather than empty, unlike the other destination
      // fields.
      SelectedDestinationPath = @"C:\LannotoRestored";
      AvailableDatastores = new List<string>();

    }
    #endregion   
  }  
}
