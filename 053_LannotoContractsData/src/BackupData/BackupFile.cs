using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Treatment;
using Lannoto.Contracts.DataBehaviors;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Contracts.Data.BackupData
{
    [Serializable]
    [DebuggerDisplay("{OperationTimestamp} -- {Filename}")]
    [DataContract]
    public class BackupFile : IIdentifiable
    {
        private readonly IPathTimestampProvider timestampProvider;
        /// <summary>
        /// The public fields below carry no DataMember attribute, so the data contract serializer
        /// never sends them; they keep their values only within the process that sets them.
        /// </summary>
        public string TemporaryWorkingBackupFullPath;
        public long PreviousVersionFileSize;
        public long UncompressedWrittenData;
        /// <summary>
        /// Nothing here checks timestampProvider for null, yet ToString and GetPagingFileNames both
        /// dereference it, so an instance built with null throws from either call.
        /// </summary>
        public BackupFile(IPathTimestampProvider timestampProvider)
        {
            this.timestampProvider = timestampProvider;
            // CbtStatus starts as Unknown so a file that no one has classified yet is never taken
            // for one with a known change-tracking state.
            this.CbtStatus = BackupCbtStatus.Unknown;
        }
        [DataMember]
        public String ID { get; set; }
        [DataMember]
        public string BackupFileName { get; set; }
        [DataMember]
        public string PlatformFilePath { get; set; }
        [DataMember]
        public string SourceFilePath { get; set; }
        [DataMember]
        public string VssFilePath { get; set; }
        [DataMember]
        public string DirectoryIdentifier { get; set; }
        [DataMember]
        public DateTime OperationTimestamp { get; set; }
        [DataMember]
        public DateTime VersionTimestamp { get; set; }
        [DataMember]
        public DateTime? PreviousTimestamp { get; set; }
        [DataMember]
        public bool Updated { get; set; }
        [DataMember]
        /// <summary>
        /// Gets or sets the original file size in Bytes. In case of RENTEVAN VHD differencing file types it 
        /// indicates the virtual file size of the first/only VHD file.
        /// </summary>
        public long OriginalSize { get; set; }  
        [DataMember]
        /// <summary>
        /// Gets or sets the amount of changed data between the previous VHDs (versions) in Bytes.
        /// In case of VHD full type this value is the same as the OriginalSize, in the case of the
        /// differencing VHD, it communicates the delta between the original first VHD and the newly
        /// generated differencing VHD.
        /// </summary>
        public long DeltaSize { get; set; }
        [DataMember]
        public long FinalSize { get; set; }
        /// <summary>
        /// Gets or sets the amount of data transfered after optional Compression and / or COW for the backup file
        /// </summary>
        [DataMember]
        public long TransmittedSize { get; set; }
        /// <summary>
        /// Gets or sets the boolean flag that indicated wether the file was deleted as part of the retention
        /// </summary>
        [DataMember]
        public bool Maintained { get; set; }
        [DataMember]
        public bool Modified { get; set; }
        /// <summary>
        /// Indicates whether the virtual disk is excluded from the backup by an exclusion rule.
        /// </summary>
        [DataMember]
        public bool Excluded { get; set; }
        [DataMember]
        public TreatmentType Treatment { get; set; }
        [DataMember]
        public int SequenceNumber { get; set; }
        [DataMember]
        public FullBackupReason FullBackupReason { get; set; }
        [DataMember]
        public BackupCbtStatus CbtStatus { get; set; }
        [DataMember]
        public string ChangeId { get; set; }
        [DataMember]
        public string PreviousChangeId { get; set; }
        [DataMember]
        public string Key { get; set; } // key to validate encrypted storage

        [DataMember]
        public long OriginalDiskCapacity { get; set; } // a backup of the volume size / virtual size

        [DataMember]
        public bool AutoRecoverFile { get; set; } // the file cannot be loaded without restoring it first

        [DataMember]
        public int VHDBlockSize { get; set; } // the file's block size. Used for comparing blocks in forward merge

        [DataMember]
        public int VHDSectorSize { get; set; } // the file's sector size. Used for comparing blocks in forward merge        
        
        [DataMember]
        public string VHDIdentifier { get; set; } // a unique vhd identifier supplied by the system if available

        [DataMember]
        // If the current path is not the VMDK main file, this is set to the main one
        public string ParentPath { get; set; }

        [DataMember]
        public string CurrentFileSystemId { get; set; }

        [DataMember]
        public string PreviousFileSystemId { get; set; }

        #region Overrides

        public override string ToString()
        {
            // The name is built as base name, then version timestamp extension, then type
            // extension, and that order is what GetPagingFileNames has to match.
            var versionExtension = timestampProvider.GetDateTimeExtension(this.VersionTimestamp);
            // The delta check looks at BackupFileName rather than the finished name, so the suffix
            // picked depends only on the base name.
            var fileExtension = SourceFileTypes.IsFileDeltaType(this.BackupFileName)
                ? BackupFileTypes.Delta_DataFile(string.Empty)
                : BackupFileTypes.StandardExtension(string.Empty);
            return $"{BackupFileName}{versionExtension}{fileExtension}";
        }

        #endregion

        /// <summary>
        /// Each call returns a new GUID and does not assign ID; the caller stores the result.
        /// </summary>
        public string GenerateId() => Guid.NewGuid().ToString();

        /// <summary>
        /// Only one name is ever yielded. The paging marker goes before the timestamp, unlike
        /// ToString, where the timestamp comes right after the base name.
        /// </summary>
        public IEnumerable<string> GetPagingFileNames()
        {
            var pagingFileExtension = BackupFileTypes.PagingFile(string.Empty);
            var backupFileExtension = BackupFileTypes.StandardExtension(string.Empty);
            var timestampValue = timestampProvider.GetDateTimeExtension(this.VersionTimestamp);
            yield return $"{this.BackupFileName}{pagingFileExtension}{timestampValue}{backupFileExtension}";
        }
    }
}
