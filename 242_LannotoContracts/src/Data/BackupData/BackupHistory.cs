/*
 * Holds the record of one backup run as a serializable data contract: its timestamps, durations,
 * sizes, results, host and virtual machine identity, snapshot and CDP markers, and the BackupFile
 * entries it produced. Entries sort chronologically through CompareTo, which looks only at
 * OperationTimestamp. Two properties keep no storage of their own: CurrentSetSnapshotSystemId
 * reads and writes ReferencePointId, and Extra2Internal carries HostOperatingSystem as a numeric
 * string. ToString builds a multi-line text dump of the entry and every file in Files, for logs
 * and diagnostics.
 */
namespace Lannoto.Contracts.Data.BackupData
{
  using Lannoto.Common.Backup;
  using Lannoto.Contracts.Data.CBT;
  using Lannoto.Contracts.Data.Cdp;
  using Lannoto.Contracts.Data.Config;
  using Lannoto.Contracts.Data.Controllers;
  using Lannoto.Contracts.Data.HostManagement;
  using Lannoto.Contracts.DataBehaviors;
  using Lannoto.Contracts.Interfaces.BackupData;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Only members marked DataMember take part in data contract serialization. The debugger display
  /// uses the "u" (universal sortable) date format, so the operation time shows in a fixed,
  /// culture-independent layout.
  /// </summary>
  [Serializable]
  [System.Runtime.Serialization.DataContract]
  [System.Diagnostics.DebuggerDisplay("OperationTimestamp: {OperationTimestamp.ToString(\"u\")}")]
  public class BackupHistory
    : IHistoryEntry,
        IIdentifiable,
        IComparable<BackupHistory>,
        ICustomFileEntry
  {
    /// <summary>
    /// Gets or sets the backup identifier that was used to drive this backup.
    /// New in v8.3.0.0.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public BackupIdentifier BackupIdentifier { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ID { get; set; }

    [System.Runtime.Serialization.DataMember]
    public DateTime OperationTimestamp { get; set; }

    [System.Runtime.Serialization.DataMember]
    public DateTime VersionTimestamp { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string TimezoneId { get; set; }

    [System.Runtime.Serialization.DataMember]
    public int TimezoneOffset { get; set; }

    [System.Runtime.Serialization.DataMember]
    public DateTime EndTime { get; set; }

    [System.Runtime.Serialization.DataMember]
    public TimeSpan ActiveDuration { get; set; }

    [System.Runtime.Serialization.DataMember]
    public TimeSpan TotalDuration { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long DeltaSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long FinalSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long OriginalSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long TransmittedSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public SnapshotResult VssResult { get; set; }

    [System.Runtime.Serialization.DataMember]
    public BaseResult BackupResult { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ErrorMessageEncoded { get; set; }

    [System.Runtime.Serialization.DataMember]
    public int OffsiteErrorCode { get; set; }

    [System.Runtime.Serialization.DataMember]
    public int FileCount { get; set; }

    [System.Runtime.Serialization.DataMember]
    public int Changes { get; set; }

    [System.Runtime.Serialization.DataMember]
    public bool Maintained { get; set; }

    [System.Runtime.Serialization.DataMember]
    public bool FirstBackup { get; set; }

    [System.Runtime.Serialization.DataMember]
    public bool ManualBackup { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string Label { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ECHash { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ClusterID { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ClusterName { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string HostID { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string HostName { get; set; }

    [System.Runtime.Serialization.DataMember]
    public HostType HostType { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string VirtualMachineID { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string VirtualMachineName { get; set; }

    [System.Runtime.Serialization.DataMember]
    public BackupVerificationStatus Verification { get; set; }

    /// <summary>
    /// This is used to hold extra data for the Guest OS RestoreInfo so we can generate a file if asked
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public string GuestOsRestoreExtraInfo { get; set; }

    /// <summary>
    /// SelfDisplayName of the user that kicked off the backup
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public string UserDisplayName { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ProductVersion { get; set; }

    [System.Runtime.Serialization.DataMember]
    public HostOperatingSystemType HostOperatingSystem { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string VirtualMachineHardwareVersion { get; set; }

    [System.Runtime.Serialization.DataMember]
    public BackupVersionFormat BackupVersionFormat { get; set; }

    /// <summary>
    /// Id of the checkpoint/snapshot used for the backup.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public string ReferencePointId { get; set; }

    /// <summary>
    /// The type of info stored for this entry if CDP
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public CdpBackupHistoryType CdpBackupHistoryType { get; set; }

    /// <summary>
    /// Indicates how this backup was taken.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public BackupHistoryConsistencyType ConsistencyType { get; set; }

    /// <summary>
    /// The snapshot system id of the cbt snapshot.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public string CurrentSetSnapshotSystemId
    {
      // This property is an alias. Getting it reads ReferencePointId and setting it overwrites
      // ReferencePointId, so both serialized members always carry the same value.
      get { return this.ReferencePointId; }
      set { this.ReferencePointId = value; }
    }

    /// <summary>
    /// The snapshot system id used for the previous cbt snapshot.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public string PreviousSetSnapshotSystemId { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long UncompressedWrittenData { get; set; }

    /// <summary>
    /// Exposes HostOperatingSystem as the decimal string of its underlying integer. For example, an
    /// enum value whose integer is 2 reads back as "2", and setting "2" stores
    /// (HostOperatingSystemType)2.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public string Extra2Internal
    {
      get
      {
        try
        {
          int v = ((int)this.HostOperatingSystem);
          return v.ToString();
        }
        catch
        {
          int z = 0;
          return z.ToString();
        }
      }
      set
      {
        try
        {
          // A null or empty string resets the operating system to Unknown instead of leaving the
          // earlier value in place.
          if (string.IsNullOrEmpty(value))
          {
            this.HostOperatingSystem = HostOperatingSystemType.Unknown;
          }
          else
          {
            var x = 0;
            // A string that does not parse, such as "abc", leaves HostOperatingSystem unchanged. A
            // numeric string is cast straight to the enum, so an integer with no named member (for
            // example "7") is stored as is, because C# enum casts do not check the value.
            if (int.TryParse(value, out x))
            {
              this.HostOperatingSystem = (HostOperatingSystemType)x;
            }
          }
        }
        catch
        {
          this.HostOperatingSystem = HostOperatingSystemType.Unknown;
        }
      }
    }

    /// <summary>
    /// This property is not initialised by either constructor and stays null until assigned.
    /// ToString enumerates it, so a null Files ends the dump in the catch block instead of listing
    /// files.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public IEnumerable<BackupFile> Files { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ConfigurationVersion { get; set; }

    /// <summary>
    /// Leaves every property at its type default. The enum properties hold their zero value here,
    /// unlike the two-argument constructor, which sets them explicitly.
    /// </summary>
    public BackupHistory()
      : base()
    {
    }

    /// <summary>
    /// Sets both timestamps and marks the result, host type and host operating system as Unknown.
    /// Everything else, including Files, stays at its default.
    /// </summary>
    public BackupHistory(DateTime operationTimestamp, DateTime versionTimestamp)
    {
      this.OperationTimestamp = operationTimestamp;
      this.VersionTimestamp = versionTimestamp;
      this.BackupResult = BaseResult.Unknown;
      this.HostType = HostType.Unknown;
      this.HostOperatingSystem = HostOperatingSystemType.Unknown;
    }

    /// <summary>
    /// Create a guranteed unique id
    /// </summary>
    /// <returns>a unique id (guid)</returns>
    public string GenerateID()
    {
      // Returns a fresh GUID string on each call but does not assign it to ID; the caller has to
      // store it if this entry should keep it.
      return System.Guid.NewGuid().ToString();
    } //mthd

    public int CompareTo(BackupHistory obj)
    {
      // The ordering uses OperationTimestamp only, so sorting a list puts the oldest run first.
      // Two entries with the same timestamp compare as 0 whatever their other fields are. A null
      // argument throws when its timestamp is read.
      return OperationTimestamp.CompareTo(obj.OperationTimestamp);
    }

    public override string ToString()
    {
      // The text starts with a line break, and every field that follows is appended as its own
      // "\r\n"-prefixed line, so the dump can be placed directly after other log text.
      string retVal = "\r\nBackup History Entry:";
      try
      {
        retVal += "\r\nClusterID: " + this.ClusterID;
        retVal += "\r\nClusterName: " + this.ClusterName;
        retVal += "\r\nHostID: " + this.HostID;
        retVal += "\r\nHostName: " + this.HostName;
        retVal += "\r\nHostType: " + this.HostType.ToString();
        retVal += "\r\nVirtualMachineID: " + this.VirtualMachineID;
        retVal += "\r\nVirtualMachineName: " + this.VirtualMachineName;
        retVal += "\r\nBackupResult: " + this.BackupResult.ToString();
        retVal += "\r\nVSSResult: " + this.VssResult.ToString();
        retVal += "\r\nManualBackup: " + this.ManualBackup.ToString();
        retVal += "\r\nFirstBackup: " + this.FirstBackup.ToString();
        retVal += "\r\nOperationTimestamp: " + this.OperationTimestamp.ToString();
        retVal += "\r\nVersionTimestamp: " + this.VersionTimestamp.ToString();
        retVal += "\r\nEndTime: " + this.EndTime.ToString();
        retVal += "\r\nActiveDuration: " + this.ActiveDuration.ToString();
        retVal += "\r\nTotalDuration: " + this.TotalDuration.ToString();
        retVal += "\r\nFileCount: " + this.FileCount.ToString();
        retVal += "\r\nChanges: " + this.Changes.ToString();
        retVal += "\r\nOriginalSize: " + this.OriginalSize.ToString();
        retVal += "\r\nDeltaSize: " + this.DeltaSize.ToString();
        retVal += "\r\nTransmittedSize: " + this.TransmittedSize.ToString();
        retVal += "\r\nFinalSize: " + this.FinalSize.ToString();
        retVal += "\r\nUncompressedWrittenData: " + this.UncompressedWrittenData.ToString();
        retVal += "\r\nECHash: " + this.ECHash;
        retVal += "\r\nErrorMessageEncoded: " + this.ErrorMessageEncoded;
        retVal += "\r\nGuestOsRestoreExtraInfo: " + this.GuestOsRestoreExtraInfo;
        retVal += "\r\nLabel: " + this.Label;
        retVal += "\r\nMaintained: " + this.Maintained.ToString();
        retVal += "\r\nVerification: " + this.Verification.ToString();
        retVal += "\r\nProductVersion: " + this.ProductVersion;
        retVal += "\r\nHostOperatingSystem: " + this.HostOperatingSystem.ToString();
        // Only the fields wrapped in ?? show "N/A" for null. Other null strings, such as Label or
        // ECHash, are concatenated as empty text after their label.
        retVal += "\r\nReferencePointId: " + (this.ReferencePointId ?? "N/A");
        retVal += "\r\nCdpBackupHistoryType: " + this.CdpBackupHistoryType.ToString();
        retVal += "\r\nCurrentSetSnapshotSystemId: " + (this.CurrentSetSnapshotSystemId ?? "N/A");
        retVal += "\r\nPreviousSetSnapshotSystemId: " + (this.PreviousSetSnapshotSystemId ?? "N/A");
        retVal += "\r\nConsistencyType: " + this.ConsistencyType.ToString();
        retVal += "\r\nConfigurationVersion: " + (this.ConfigurationVersion ?? "N/A");
        // From here each BackupFile adds its own block of lines headed "--- BackupFile: ---".
        // These lines use "Name:" with no space after the colon, unlike the entry-level fields
        // above.
        retVal += "\r\nBackup Files:";
        foreach (BackupFile backupFile in this.Files)
        {
          retVal += "\r\n--- BackupFile: ---";
          retVal += "\r\nSourceFilePath:" + backupFile.SourceFilePath;
          retVal += "\r\nPlatformFilePath:" + backupFile.PlatformFilePath;
          retVal += "\r\nVssFilePath:" + backupFile.VssFilePath;
          retVal += "\r\nBackupFileName:" + backupFile.BackupFileName;
          retVal += "\r\nDirectoryIdentifier:" + backupFile.DirectoryIdentifier;
          retVal += "\r\nOperationTimestamp:" + backupFile.OperationTimestamp.ToString();
          retVal += "\r\nVersionTimestamp:" + backupFile.VersionTimestamp.ToString();
          // PreviousTimestamp is a nullable DateTime. When it has no value, its ToString returns
          // an empty string, so the line shows only the label.
          retVal += "\r\nPreviousTimestamp:" + backupFile.PreviousTimestamp.ToString();
          retVal += "\r\nSequenceNumber:" + backupFile.SequenceNumber.ToString();
          retVal += "\r\nExcluded:" + backupFile.Excluded.ToString();
          retVal += "\r\nFullBackupReason:" + backupFile.FullBackupReason.ToString();
          retVal += "\r\nModified:" + backupFile.Modified.ToString();
          retVal += "\r\nUpdated:" + backupFile.Updated.ToString();
          retVal += "\r\nTreatment:" + backupFile.Treatment.ToString();
          retVal += "\r\nOriginalSize:" + backupFile.OriginalSize.ToString();
          retVal += "\r\nDeltaSize:" + backupFile.DeltaSize.ToString();
          retVal += "\r\nTransmittedSize:" + backupFile.TransmittedSize.ToString();
          retVal += "\r\nFinalSize:" + backupFile.FinalSize.ToString();
          retVal += "\r\nUncompressedWrittenData:" + backupFile.UncompressedWrittenData.ToString();
          retVal += "\r\nMaintained:" + backupFile.Maintained.ToString();
          retVal += "\r\nChangeId:" + backupFile.ChangeId;
          retVal += "\r\nPreviousChangeId:" + backupFile.PreviousChangeId;
          retVal += "\r\nCBT Status:" + backupFile.CbtStatus.ToString();
          retVal += "\r\nKey:" + backupFile.Key;
          retVal += "\r\nOriginalDiskCapacity:" + backupFile.OriginalDiskCapacity.ToString();
          retVal += "\r\nAutoRecoveryFile:" + backupFile.AutoRecoverFile.ToString();
          retVal += "\r\nVHDBlockSize:" + backupFile.VHDBlockSize.ToString();
          retVal += "\r\nVHDSectorSize:" + backupFile.VHDSectorSize.ToString();
          // These three fields use IsNullOrEmpty, so an empty string prints "N/A" just as null
          // does. The ?? checks above treat an empty string as a real value.
          retVal += "\r\nVHDIdentifier:" + (string.IsNullOrEmpty(backupFile.VHDIdentifier) ? "N/A" : backupFile.VHDIdentifier);
          retVal += "\r\nCurrentFileSystemId:" + (string.IsNullOrEmpty(backupFile.CurrentFileSystemId) ? "N/A" : backupFile.CurrentFileSystemId);
          retVal += "\r\nPreviousFileSystemId:" + (string.IsNullOrEmpty(backupFile.PreviousFileSystemId) ? "N/A" : backupFile.PreviousFileSystemId);
        }
      }
      catch (Exception ex)
      {
        // The text built before the failure is kept, and the exception message is appended to it.
        // base.ToString() here is object.ToString, which adds the type's full name, so a failed
        // dump still shows what it was converting and how far it got.
        retVal += "\r\nCannot convert BackupHistory to string: " + ex.Message + " \r\n" + base.ToString();
      }
      // The result is returned whether or not the dump finished, so callers always get a string
      // and never an exception from this method.
      return retVal;
    }
  } //class
} //ns
