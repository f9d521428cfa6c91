namespace Lannoto.Contracts.Data.BackupData
{
  using Lannoto.Base.Utilities.SourceFileTypes;
  using Lannoto.Contracts.DataBehaviors;
  using Lannoto.Contracts.Interfaces.BackupData;
  using Lannoto.Contracts.Interfaces.PathBuilders;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Information for a backed up file
  /// </summary>
  [Serializable]
  [System.Runtime.Serialization.DataContract]
  [System.Diagnostics.DebuggerDisplay("{OperationTimestamp} -- {Filename}")]
  public class BackupFile
    : IIdentifiable
  {
    /// <summary>
    /// Not a data member, so a deserialized instance has no provider and ToString and
    /// GetPagingFileNames throw on it.
    /// </summary>
    private readonly IPathTimestampProvider timestampProvider;

    /// <summary>
    /// This is just to hold values we'll need later for the metadata and hash checksums
    /// Used to hold the full path (including file name) to where the file is being tempexpressed to before its put into the blank BVHD
    /// </summary>
    public string TemporaryWorkingBackupFullPath;

    public long PreviousVersionFileSize;

    /// <summary>
    /// A field without DataMember, so it is lost when the record is serialized as a data contract.
    /// </summary>
    public long UncompressedWrittenData;

    /// <summary>
    /// Initializes a new instance of the <see cref="BackupFile"/> class.
    /// </summary>
    /// <param name="timestampProvider">The timestamp provider used to generate the virtual disk expressed timestamps.</param>
    public BackupFile(IPathTimestampProvider timestampProvider)
    {
      this.timestampProvider = timestampProvider;
      // The constructor is not run on deserialization, so CbtStatus there comes only from the
      // stored data.
      this.CbtStatus = BackupCbtStatus.Unknown;
    }

    #region Properties

    [System.Runtime.Serialization.DataMember]
    public string ID { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string BackupFileName { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string PlatformFilePath { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string SourceFilePath { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string VssFilePath { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string DirectoryIdentifier { get; set; }

    [System.Runtime.Serialization.DataMember]
    public DateTime OperationTimestamp { get; set; }

    [System.Runtime.Serialization.DataMember]
    public DateTime VersionTimestamp { get; set; }

    [System.Runtime.Serialization.DataMember]
    public DateTime? PreviousTimestamp { get; set; }

    [System.Runtime.Serialization.DataMember]
    public bool Updated { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long OriginalSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long DeltaSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long FinalSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long TransmittedSize { get; set; }

    /// <summary>Indicates the file was not changed so kept from the previous backup version. Exclusive with Modified and Excluded</summary>
    [System.Runtime.Serialization.DataMember]
    public bool Maintained { get; set; }

    /// <summary>Indicates the file was modified so a new version of the file is included in this backup. Exclusive with Maintained and Excluded.</summary>
    [System.Runtime.Serialization.DataMember]
    public bool Modified { get; set; }

    /// <summary>Indicates the file was excluded by the task policy. Exclusive with Maintained and Modified</summary>
    [System.Runtime.Serialization.DataMember]
    public bool Excluded { get; set; }

    [System.Runtime.Serialization.DataMember]
    public DataTransfer.Treatment.TreatmentType Treatment { get; set; }

    [System.Runtime.Serialization.DataMember]
    public int SequenceNumber { get; set; }

    [System.Runtime.Serialization.DataMember]
    public DataTransfer.FullBackupReason FullBackupReason { get; set; }

    [System.Runtime.Serialization.DataMember]
    public BackupCbtStatus CbtStatus { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ChangeId { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string PreviousChangeId { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string Key { get; set; }

    [System.Runtime.Serialization.DataMember]
    public long OriginalDiskCapacity { get; set; }

    [System.Runtime.Serialization.DataMember]
    public bool AutoRecoverFile { get; set; }

    [System.Runtime.Serialization.DataMember]
    public int VHDBlockSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public int VHDSectorSize { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string VHDIdentifier { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string ParentPath { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string CurrentFileSystemId { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string PreviousFileSystemId { get; set; }

    #endregion Properties

    /// <inheritdoc />
    public override string ToString()
    {
      // Name, version time extension, then the delta or standard extension chosen from the backup
      // file name.
      return string.Format("{0}{1}{2}",
          this.BackupFileName,
          this.timestampProvider.GetDateTimeExtension(this.VersionTimestamp),
          SourceFileTypes.IsFileDeltaType(this.BackupFileName)
              ? DataTransfer.BackupFileTypes.Delta_DataFile(string.Empty)
              : DataTransfer.BackupFileTypes.StandardExtension(string.Empty));
    }

    /// <summary>
    /// Generate a unique id for this backup file entry
    /// </summary>
    /// <returns>The unique id as a string.</returns>
    public string GenerateId()
    {
      // Returns a new GUID on every call and does not set ID; the caller must assign it.
      return Guid.NewGuid().ToString();
    }

    public IEnumerable<string> GetPagingFileNames()
    {
      string location = DataTransfer.BackupFileTypes.PagingFile(string.Empty);
      string stdFormat = DataTransfer.BackupFileTypes.StandardExtension(string.Empty);
      string ts = this.timestampProvider.GetDateTimeExtension(this.VersionTimestamp);
      // Yields exactly one name: backup name, paging marker, version timestamp, then the standard
      // extension.
      yield return string.Format(@"{0}{1}{2}{3}", this.BackupFileName, location, ts, stdFormat);
    }
  }
}
