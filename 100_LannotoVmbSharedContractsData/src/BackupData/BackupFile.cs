using System;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using static Lannoto.Vmb.SharedContracts.Data.DataTransfer.Treatment;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lannoto.Vmb.SharedContracts.Data.BackupData
{
    /// <summary>
    /// Represents the contract of a file to be manipulated (backup, restore, etc...)
    /// </summary>
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{OperationTimestamp} -- {Filename}")]
    public class BackupFile : IIdentifiable, IRenderableAsProperties
    {
        /// <summary>
        /// Plain public fields without DataMember, so the data contract serializer leaves them out
        /// and they only live within the process holding the object.
        /// </summary>
        public string TemporaryWorkingBackupFullPath;
        public long PreviousVersionFileSize;
        public long UncompressedWrittenData;

        /// <summary>
        /// Change tracking status starts as Unknown instead of the enum's zero value, so a file
        /// with no recorded status is not mistaken for a known one.
        /// </summary>
        public BackupFile()
        {
            CbtStatus = Data.BackupData.BackupCbtStatus.Unknown;
        }

        /// <summary>
        /// Identifier of the File
        /// </summary>
        [DataMember]
        public string ID { get; set; }
        /// <summary>
        /// File Name of the backup file (without extensions)
        /// </summary>
        [DataMember]
        public string BackupFileName { get; set; }
        /// <summary>
        /// Path in platform after completion
        /// </summary>
        [DataMember]
        public string PlatformFilePath { get; set; }
        /// <summary>
        /// Path in hypervisor or os to be backed up
        /// </summary>
        [DataMember]
        public string SourceFilePath { get; set; }
        /// <summary>
        /// Path located in the hypervisor or os containing a VSS compatible copy
        /// of the <see cref="SourceFilePath"/> if present
        /// </summary>
        [DataMember]
        public string VssFilePath { get; set; }
        /// <summary>
        /// Identifier for a the file directory
        /// </summary>
        [DataMember]
        public string DirectoryIdentifier { get; set; }
        /// <summary>
        /// time the operation took place
        /// </summary>
        [DataMember]
        public DateTime OperationTimestamp { get; set; }
        /// <summary>
        /// time the version was taken
        /// </summary>
        [DataMember]
        public DateTime VersionTimestamp { get; set; }
        /// <summary>
        /// Previous version used to backup in case of being a Differential/Incremental
        /// </summary>
        [DataMember]
        public DateTime? PreviousTimestamp { get; set; }
        /// <summary>
        /// Indicates if the file was updated since last backup
        /// </summary>
        [DataMember]
        public bool Updated { get; set; }
        /// <summary>
        /// Original file size
        /// </summary>
        [DataMember]
        public long OriginalSize { get; set; }
        /// <summary>
        /// Delta backup size
        /// </summary>
        [DataMember]
        public long DeltaSize { get; set; }
        /// <summary>
        /// Final file size when the save operation was complete.
        /// </summary>
        [DataMember]
        public long FinalSize { get; set; }
        /// <summary>
        /// Transmitted File Size to the platform
        /// </summary>
        [DataMember]
        public long TransmittedSize { get; set; }
        /// <summary>
        /// A file can be optional to be maintained but is not actively backed up at the time. When Maintained is true, file will be created or updated to a delta
        /// </summary>
        [DataMember]
        public bool Maintained { get; set; }
        /// <summary>
        /// A file can be marked as modified if the contents were changed since the last saving operation. THe maintenance process or merge will reset the flag
        /// </summary>
        [DataMember]
        public bool Modified { get; set; }
        /// <summary>
        /// A file can be excluded, in which case, the file is kept in the DB but will be ignored/not backed up
        /// </summary>
        [DataMember]
        public bool Excluded { get; set; }
        /// <summary>
        /// Treatment that the file received at the point on writting, used to be informed in the summary
        /// </summary>
        [DataMember]
        public TreatmentType Treatment { get; set; }
        /// <summary>
        /// Sequence number within a inchain series
        /// </summary>
        [DataMember]
        public int SequenceNumber { get; set; }
        /// <summary>
        /// Indicates the reason why a backup was full
        /// </summary>
        [DataMember]
        public FullBackupReason FullBackupReason { get; set; }
        /// <summary>
        /// Indicates the last known CBT status for this backup
        /// </summary>
        [DataMember]
        public BackupCbtStatus CbtStatus { get; set; }
        /// <summary>
        /// The id assigned by CBT to the current version of the backup
        /// </summary>
        [DataMember]
        public string ChangeId { get; set; }
        /// <summary>
        /// The previous version id assigned by CBT to the current version of the backup
        /// </summary>
        [DataMember]
        public string PreviousChangeId { get; set; }
        /// <summary>
        /// Unique identifier for all backups of this disk (the original backup and all subsequent incrementals)
        /// Used primarily for CBT
        /// </summary>
        [DataMember]
        public string Key { get; set; }

        /// <summary>
        /// Keeps the VDisk length on initial backup to help on restores / recoveries
        /// </summary>
        [DataMember]
        public long OriginalDiskCapacity { get; set; }
        /// <summary>
        /// Indicates if a disk has not received any previous backups and full content must be backed up
        /// </summary>
        [DataMember]
        public bool AutoRecoverFile { get; set; }
        /// <summary>
        /// VHD/X Block Size
        /// </summary>
        [DataMember]
        public int VHDBlockSize { get; set; }
        /// <summary>
        /// VHD/X Sector Size
        /// </summary>
        [DataMember]
        public int VHDSectorSize { get; set; }
        /// <summary>
        /// Used to uniquely identify the virtual disk, as on VMware the path may be changed.
        /// </summary>
        [DataMember]
        public string VHDIdentifier { get; set; }
        /// <summary>
        /// Virtual Hard Disk Parent Path at backup stage
        /// </summary>
        [DataMember]
        public string ParentPath { get; set; }

        /// <summary>
        /// File System identifier (for Windows OS this is "device:drive-pathname" concatenated)
        /// </summary>
        [DataMember]
        public string CurrentFileSystemId { get; set; }
        /// <summary>
        /// Previous file system identifier used to validate the previous backup file. (for Windows OS the signature "device:drive-pathname" is verified)
        /// </summary>
        [DataMember]
        public string PreviousFileSystemId { get; set; }

        /// <summary>
        /// Builds a versioned file name by appending the version time in round-trip format with
        /// seven fractional digits, then the extension. A time of 2024-01-02 03:04:05 UTC for name
        /// "disk" gives "disk2024-01-02T03:04:05Z.0000000.+iso"; the literal dot between seconds
        /// and fraction sits after the zone suffix.
        /// </summary>
        public override string ToString()
        {
            const string extension = ".+iso";
            // The K specifier writes "Z" for UTC, an offset for local time and nothing for
            // unspecified kind, so the same instant can yield different names depending on
            // DateTime.Kind.
            return $"{BackupFileName}{VersionTimestamp:yyyy'-'MM'-'dd'T'HH':'mm':'ssK'.'fffffff}{extension}";
        }


        /// <summary>
        /// Produces a new random GUID in its default hyphenated string form for use as a file ID.
        /// </summary>
        public static string GenerateId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Writes the file's members into the property bag for tracing, overwriting any keys
        /// already present. ChangeId and SequenceNumber are not written, and the unserialized
        /// working fields are left out too.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["ID"] = this.ID;
            props["BackupFileName"] = this.BackupFileName;
            props["PlatformFilePath"] = this.PlatformFilePath;
            props["SourceFilePath"] = this.SourceFilePath;
            props["VssFilePath"] = this.VssFilePath;
            props["DirectoryIdentifier"] = this.DirectoryIdentifier;
            props["OperationTimestamp"] = this.OperationTimestamp;
            props["VersionTimestamp"] = this.VersionTimestamp;
            // Null when there is no previous version, so the stored value may be null.
            props["PreviousTimestamp"] = this.PreviousTimestamp;
            props["Updated"] = this.Updated;
            props["OriginalSize"] = this.OriginalSize;
            props["DeltaSize"] = this.DeltaSize;
            props["FinalSize"] = this.FinalSize;
            props["TransmittedSize"] = this.TransmittedSize;
            props["Maintained"] = this.Maintained;
            props["Modified"] = this.Modified;
            props["Excluded"] = this.Excluded;
            props["Treatment"] = this.Treatment;
            props["FullBackupReason"] = this.FullBackupReason;
            props["CbtStatus"] = this.CbtStatus;
            props["PreviousChangeId"] = this.PreviousChangeId;
            props["Key"] = this.Key;
            props["OriginalDiskCapacity"] = this.OriginalDiskCapacity;
            props["AutoRecoverFile"] = this.AutoRecoverFile;
            props["VHDBlockSize"] = this.VHDBlockSize;
            props["VHDSectorSize"] = this.VHDSectorSize;
            props["VHDIdentifier"] = this.VHDIdentifier;
            props["ParentPath"] = this.ParentPath;
            props["CurrentFileSystemId"] = this.CurrentFileSystemId;
            props["PreviousFileSystemId"] = this.PreviousFileSystemId;
        }
    }
}
