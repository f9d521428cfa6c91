/*
 * Holds the record of one backup run: its timestamps, time zone, durations, size counters,
 * results, cluster, host and virtual machine identity, CDP grouping ids and the BackupFile entries
 * it produced. It is marked for both binary and data contract serialization, so every DataMember
 * property travels with the entry. Entries sort chronologically through CompareTo, which looks
 * only at OperationTimestamp. CurrentSetSnapshotSystemId is a second name for ReferencePointId,
 * and Extra2Internal is a string view of HostOperatingSystem. ToString writes the entry and each
 * of its files as a multi-line text block and still returns text if building it fails part way.
 */
using Lannoto.Common.Backup;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.DataBehaviors;
using Lannoto.Contracts.Interfaces.BackupData;

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// The debugger display formats OperationTimestamp with the "u" pattern, so entries look like a
    /// sortable date and time when inspected.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("OperationTimestamp: {OperationTimestamp.ToString(\"u\")}")]
    [DataContract]
    public class BackupHistory : IHistoryEntry, IIdentifiable, IComparable<BackupHistory>, ICustomFileEntry
    {
        [DataMember]
        public BackupIdentifier BackupIdentifier { get; set; }

        #region Properties

        [DataMember]
        public String ID { get; set; }

        [DataMember]
        public DateTime OperationTimestamp { get; set; }

        [DataMember]
        public DateTime VersionTimestamp { get; set; }

        [DataMember]
        public String TimezoneId { get; set; }

        [DataMember]
        public int TimezoneOffset { get; set; }
        [DataMember]
        public DateTime EndTime { get; set; }
        [DataMember]
        public TimeSpan ActiveDuration { get; set; }
        [DataMember]
        public TimeSpan TotalDuration { get; set; }

        [DataMember]
        public long DeltaSize { get; set; }
        [DataMember]
        public long FinalSize { get; set; }
        [DataMember]
        public long OriginalSize { get; set; }
        [DataMember]
        public long TransmittedSize { get; set; }
        [DataMember]
        public SnapshotResult VssResult { get; set; }
        [DataMember]
        public BaseResult BackupResult { get; set; }
        [DataMember]
        public String ErrorMessageEncoded { get; set; }

        [DataMember]
        public int OffsiteErrorCode { get; set; }

        [DataMember]
        public int FileCount { get; set; }
        [DataMember]
        public int Changes { get; set; }
        [DataMember]
        public bool Maintained { get; set; }  // hint for client to remove a specific entry from history
        [DataMember]
        public bool FirstBackup { get; set; }       // Used by client to indentify initial backups            
        [DataMember]
        public bool ManualBackup { get; set; }
        [DataMember]
        public String Label { get; set; }
        [DataMember]
        public string ECHash { get; set; }
        [DataMember]
        public string ClusterID { get; set; }
        [DataMember]
        public string ClusterName { get; set; }
        [DataMember]
        public string HostID { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
        [DataMember]
        public string VirtualMachineID { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public BackupVerificationStatus Verification { get; set; }
        [DataMember]
        public String GuestOsRestoreExtraInfo { get; set; }
        [DataMember]
        public string UserDisplayName { get; set; }
        [DataMember]
        public string ProductVersion { get; set; }
        [DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }
        [DataMember]
        /// <summary>
        /// This property is used during processing only, to store whether a VM's version is pre or post 11.0
        /// </summary>
        public string VirtualMachineHardwareVersion { get; set; }
        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }

        /// <summary>
        /// This field shall be used to reference a common identifier grouping backups including their main snapshots. This value is mostly used for CDP history entries to group CDP snapshots.
        /// Using this value, a PSP (point-in-time state preservation) can be acquired.
        /// </summary>
        [DataMember]
        public string ReferencePointId { get; set; }

        /// <summary>
        /// Classifies a backup history as CDP.
        /// </summary>
        [DataMember]
        public CdpBackupHistoryType CdpBackupHistoryType { get; set; }
        /// <summary>
        /// Default of empty will be treated as current. This means that produced by the BackupJob's CoreBackup code. Should always be set for new history files (from 10.1).
        /// </summary>
        [DataMember]
        public BackupHistoryConsistencyType ConsistencyType { get; set; }
        /// <summary>
        /// This is a new name for the value ReferencePointId that supports seeing it more accurately as a SET Snapshot id.
        /// With this change, backups and CDP Backup keep sharing the ID but they also have a PreviousSetSnaphotSystemId.
        /// </summary>
        [DataMember]
        public string CurrentSetSnapshotSystemId
        {
            // Both accessors use ReferencePointId as their store, so reading or writing either
            // property touches the same value. Both are DataMembers, so the value is serialized
            // twice, and if a payload carried two different values the member deserialized last
            // would win.
            get => ReferencePointId;
            set => ReferencePointId = value;
        }
        [DataMember]
        /// <summary>
        /// Holds the previous Vss SET snapshot id when recovery point was refreshed.
        /// This is used only for CDP BackupVersionFormat. 
        /// </summary>
        public string PreviousSetSnapshotSystemId { get; set; }

        [DataMember]
        /// <summary>
        /// Holds the size of the uncompressed data written in the RENTEVAN format for VBS processing.
        /// </summary>
        public long UncompressedWrittenData { get; set; }

        /// <summary>
        /// Exposes HostOperatingSystem as the decimal text of its underlying integer, so the
        /// operating system type can be carried as a plain string and rebuilt on the other side.
        /// </summary>
        [DataMember]
        public string Extra2Internal // used for FS backup propagaging to single file / folder restores. implemented as string but passed as int as we don't want to clash with existing entries (very lightly designed entry)
        {
            get
            {
                try
                {
                    // The enum is cast to its numeric value, so a default HostOperatingSystem
                    // comes out as "0", whatever name that value has.
                    var integer = (int)this.HostOperatingSystem;
                    return integer.ToString();
                }
                catch
                {
                    var integer = 0;
                    return integer.ToString();
                }
            }
            set
            {
                try
                {
                    // A null or empty string resets HostOperatingSystem to Unknown instead of
                    // leaving the earlier value in place.
                    if (string.IsNullOrEmpty(value))
                    {
                        this.HostOperatingSystem = HostOperatingSystemType.Unknown;
                    }
                    else
                    {
                        var integer = 0;
                        // Text that does not parse as an Int32, such as "abc", leaves
                        // HostOperatingSystem unchanged, which differs from the empty case above.
                        if (Int32.TryParse(value, out integer))
                        {
                            // The parsed number is cast without checking it against the defined
                            // members, so "12" becomes (HostOperatingSystemType)12 even if no
                            // member has that value.
                            this.HostOperatingSystem = (HostOperatingSystemType)integer;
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
        /// Files has no default, so it stays null unless a caller or deserializer assigns it.
        /// ToString relies on it being enumerable.
        /// </summary>
        [DataMember]
        public IEnumerable<BackupFile> Files { get; set; }

        /// <summary>
        /// This is the version of the configuration that was used when this backup was made
        /// </summary>
        [DataMember]
        public String ConfigurationVersion { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Leaves every property at its type default: enums at 0, strings and Files null, and
        /// timestamps at DateTime.MinValue.
        /// </summary>
        public BackupHistory()
        {
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one sets BackupResult, HostType and
        /// HostOperatingSystem to their Unknown members explicitly, so a new entry does not depend
        /// on what value 0 means in those enums.
        /// </summary>
        public BackupHistory(DateTime operationTimestamp, DateTime versionTimestamp)
        {
            this.OperationTimestamp = operationTimestamp;
            this.VersionTimestamp = versionTimestamp;
            this.BackupResult = BaseResult.Unknown;
            this.HostType = HostType.Unknown;
            this.HostOperatingSystem = HostOperatingSystemType.Unknown;
        }

        #endregion

        #region IIdentifiable Members

        /// <summary>
        /// Returns a new GUID string on every call and does not assign it to ID. The caller must
        /// store the result if the entry needs it.
        /// </summary>
        public string GenerateID()
        {
            return Guid.NewGuid().ToString();
        }

        #endregion

        #region IComparable<BackupHistory> Members

        /// <summary>
        /// Orders entries by OperationTimestamp alone, so sorting a list of entries gives
        /// chronological order. Two entries with equal timestamps compare as 0 even if every other
        /// field differs. The argument must not be null, because its timestamp is read directly.
        /// </summary>
        public int CompareTo(BackupHistory obj)
        {
            return this.OperationTimestamp.CompareTo(obj.OperationTimestamp);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Builds a CRLF-separated report, one "Name: value" line per property, followed by one
        /// block per backup file. The text starts with a line break so it can be appended to a log
        /// message.
        /// </summary>
        public override string ToString()
        {
            var ret = "\r\nBackup History Entry:";
            try
            {
                ret += $"\r\nClusterID: {this.ClusterID}";
                ret += $"\r\nClusterName: {this.ClusterName}";
                ret += $"\r\nHostID: {this.HostID}";
                ret += $"\r\nHostName: {this.HostName}";
                ret += $"\r\nHostType: {this.HostType}";
                ret += $"\r\nVirtualMachineID: {this.VirtualMachineID}";
                ret += $"\r\nVirtualMachineName: {this.VirtualMachineName}";
                ret += $"\r\nBackupResult: {this.BackupResult}";
                ret += $"\r\nVSSResult: {this.VssResult}";
                ret += $"\r\nManualBackup: {this.ManualBackup}";
                ret += $"\r\nFirstBackup: {this.FirstBackup}";
                ret += $"\r\nOperationTimestamp: {this.OperationTimestamp}";
                ret += $"\r\nVersionTimestamp: {this.VersionTimestamp}";
                ret += $"\r\nEndTime: {this.EndTime}";
                ret += $"\r\nActiveDuration: {this.ActiveDuration}";
                ret += $"\r\nTotalDuration: {this.TotalDuration}";
                ret += $"\r\nFileCount: {this.FileCount}";
                ret += $"\r\nChanges: {this.Changes}";
                ret += $"\r\nOriginalSize: {this.OriginalSize}";
                ret += $"\r\nDeltaSize: {this.DeltaSize}";
                ret += $"\r\nTransmittedSize: {this.TransmittedSize}";
                ret += $"\r\nFinalSize: {this.FinalSize}";
                ret += $"\r\nUncompressedWrittenData: {this.UncompressedWrittenData}";
                ret += $"\r\nECHash: {this.ECHash}";
                ret += $"\r\nErrorMessageEncoded: {this.ErrorMessageEncoded}";
                ret += $"\r\nGuestOsRestoreExtraInfo: {this.GuestOsRestoreExtraInfo}";
                ret += $"\r\nLabel: {this.Label}";
                ret += $"\r\nMaintained: {this.Maintained}";
                ret += $"\r\nVerification: {this.Verification}";
                ret += $"\r\nProductVersion: {this.ProductVersion}";
                ret += $"\r\nHostOperatingSystem: {this.HostOperatingSystem}";
                // The null-coalescing fallbacks print "N/A" only for null. An empty
                // ReferencePointId, snapshot id or ConfigurationVersion prints as an empty value.
                ret += $"\r\nReferencePointId: {this.ReferencePointId ?? "N/A"}";
                ret += $"\r\nCdpBackupHistoryType: {this.CdpBackupHistoryType}";
                ret += $"\r\nCurrentSetSnapshotSystemId: {this.CurrentSetSnapshotSystemId ?? "N/A"}";
                ret += $"\r\nPreviousSetSnapshotSystemId: {this.PreviousSetSnapshotSystemId ?? "N/A"}";
                ret += $"\r\nConsistencyType: {this.ConsistencyType}";
                ret += $"\r\nConfigurationVersion: {this.ConfigurationVersion ?? "N/A"}";

                // Per-file lines use "Name:" with no space after the colon, unlike the
                // history-level lines above.
                ret += "\r\nBackup Files:";
                // If Files is null, this loop throws inside the try block. The catch then returns
                // the history fields already written, plus the error text.
                foreach (var file in this.Files)
                {
                    ret += "\r\n--- BackupFile: ---";
                    ret += "\r\nSourceFilePath:" + file.SourceFilePath;
                    ret += "\r\nPlatformFilePath:" + file.PlatformFilePath;
                    ret += "\r\nVssFilePath:" + file.VssFilePath;
                    ret += "\r\nBackupFileName:" + file.BackupFileName;
                    ret += "\r\nDirectoryIdentifier:" + file.DirectoryIdentifier;
                    ret += "\r\nOperationTimestamp:" + file.OperationTimestamp;
                    ret += "\r\nVersionTimestamp:" + file.VersionTimestamp;
                    ret += "\r\nPreviousTimestamp:" + file.PreviousTimestamp;
                    ret += "\r\nSequenceNumber:" + file.SequenceNumber;
                    ret += "\r\nExcluded:" + file.Excluded;
                    ret += "\r\nFullBackupReason:" + file.FullBackupReason;
                    ret += "\r\nModified:" + file.Modified;
                    ret += "\r\nUpdated:" + file.Updated;
                    ret += "\r\nTreatment:" + file.Treatment;
                    ret += "\r\nOriginalSize:" + file.OriginalSize;
                    ret += "\r\nDeltaSize:" + file.DeltaSize;
                    ret += "\r\nTransmittedSize:" + file.TransmittedSize;
                    ret += "\r\nFinalSize:" + file.FinalSize;
                    ret += "\r\nUncompressedWrittenData:" + file.UncompressedWrittenData;
                    ret += "\r\nMaintained:" + file.Maintained;
                    ret += "\r\nChangeId:" + file.ChangeId;
                    ret += "\r\nPreviousChangeId:" + file.PreviousChangeId;
                    ret += "\r\nCBT Status:" + file.CbtStatus;
                    // The file's Key value is written into the report text as is.
                    ret += "\r\nKey:" + file.Key;
                    ret += "\r\nOriginalDiskCapacity:" + file.OriginalDiskCapacity;
                    ret += "\r\nAutoRecoveryFile:" + file.AutoRecoverFile;
                    ret += "\r\nVHDBlockSize:" + file.VHDBlockSize;
                    ret += "\r\nVHDSectorSize:" + file.VHDSectorSize;
                    // These three file identifiers use IsNullOrEmpty, so both null and empty
                    // strings print as "N/A", unlike the history-level fields that only replace
                    // null.
                    ret += "\r\nVHDIdentifier:" + (string.IsNullOrEmpty(file.VHDIdentifier) ? "N/A" : file.VHDIdentifier);
                    ret += "\r\nCurrentFileSystemId:" + (string.IsNullOrEmpty(file.CurrentFileSystemId) ? "N/A" : file.CurrentFileSystemId);
                    ret += "\r\nPreviousFileSystemId:" + (string.IsNullOrEmpty(file.PreviousFileSystemId) ? "N/A" : file.PreviousFileSystemId);
                }
            }
            catch (Exception ex)
            {
                // Keeps whatever part of the report was built before the failure and appends the
                // exception message and object.ToString(), which is the full type name. A log
                // therefore still shows which entry failed and how far formatting got.
                ret = $"{ret}\r\nCannot convert BackupHistory to string: {ex.Message} \r\n{base.ToString()}";
            }
            // The method returns text in every path shown, because any exception raised while
            // building the report is caught above.
            return ret;
        }       
      
        #endregion
    }
}
