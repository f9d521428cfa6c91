/*
 * Records one backup run: its timing and time zone, sizes, snapshot and backup results, cluster,
 * host and machine identity, and its list of BackupFile entries, with properties grouped by the
 * format version that added them. Every public property is a data member. Two of them,
 * Extra2Internal and CurrentSetSnapshotSystemId, store nothing of their own but read and write
 * HostOperatingSystem and ReferencePointId. The timestamp constructor marks the version time as
 * UTC and sets Unknown defaults, while the parameterless one leaves every member at its type
 * default. CompareTo orders records by OperationTimestamp, ToString builds a line-per-field dump
 * that includes every file, and RenderTo copies the fields into a property map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using Lannoto.Vmb.SharedContracts.Interfaces.BackupData;

namespace Lannoto.Vmb.SharedContracts.Data.BackupData
{
    /// <summary>
    /// The data contract serializer writes only the [DataMember] properties, while field-based
    /// serializers that honour [Serializable] write the auto-property backing fields instead. The
    /// debugger display uses the "u" format, which appends Z without converting, so a Local
    /// timestamp shows its local clock time with a Z suffix.
    /// </summary>
    [Serializable]
    [DataContract]
    [DebuggerDisplay("OperationTimestamp: {OperationTimestamp.ToString(\"u\")}")]
    public class BackupHistory : IHistoryEntry, IIdentifiable, IComparable<BackupHistory>, ICustomFileEntry, IRenderableAsProperties
    {
        [DataMember]
        public BackupIdentifier BackupIdentifier { get; set; }

        #region Version 5 properties

        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// Kept with whatever DateTimeKind it was given, unlike VersionTimestamp in the timestamp
        /// constructor; CompareTo sorts records on this value alone.
        /// </summary>
        [DataMember]
        public DateTime OperationTimestamp { get; set; }

        /// <summary>
        /// The timestamp constructor marks this value as UTC, but assigning it through the setter
        /// keeps the caller's Kind.
        /// </summary>
        [DataMember]
        public DateTime VersionTimestamp { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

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
        public string ErrorMessageEncoded { get; set; }

        [DataMember]
        public int OffsiteErrorCode { get; set; }

        [DataMember]
        public int FileCount { get; set; }

        [DataMember]
        public int Changes { get; set; }

        [DataMember]
        public bool Maintained { get; set; }

        [DataMember]
        public bool FirstBackup { get; set; }

        [DataMember]
        public bool ManualBackup { get; set; }

        [DataMember]
        public string Label { get; set; }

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

        #endregion

        #region Version 6 properties

        [DataMember]
        public string GuestOsRestoreExtraInfo { get; set; }

        #endregion

        #region Version 7 properties

        [DataMember]
        public string UserDisplayName { get; set; }

        [DataMember]
        public string ProductVersion { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }

        /// <summary>
        /// Declared as IEnumerable, so any sequence can be assigned, and ToString enumerates it; a
        /// lazily built sequence runs again on each call. Neither constructor sets it, so it stays
        /// null until it is filled.
        /// </summary>
        [DataMember]
        public IEnumerable<BackupFile> Files { get; set; }

        [DataMember]
        public string ConfigurationVersion { get; set; }


        #endregion

        #region Version 9 properties
        [DataMember]
        public string VirtualMachineHardwareVersion { get; set; }

        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }

        [DataMember]
        public string ReferencePointId { get; set; }
     
        [DataMember]
        public CdpBackupHistoryType CdpBackupHistoryType { get; set; }

        /// <summary>
        /// BackupHistoryConsistencyType defines Application with the same value as
        /// ApplicationConsistent, so the two compare equal and ToString below may print either
        /// name.
        /// </summary>
        [DataMember]
        public BackupHistoryConsistencyType ConsistencyType { get; set; }

        /// <summary>
        /// Has no storage of its own and reads and writes ReferencePointId, so setting either one
        /// changes both, and both are serialized under their own names with the same value.
        /// </summary>
        [DataMember]
        public string CurrentSetSnapshotSystemId
        {
            get { return ReferencePointId; }
            set { ReferencePointId = value; }
        }

        [DataMember]
        public string PreviousSetSnapshotSystemId { get; set; }

        [DataMember]
        public long UncompressedWrittenData { get; set; }
        #endregion

        #region Legacy/Not used properties

        /// <summary>
        /// Text view of the underlying number of HostOperatingSystem, kept as a data member so that
        /// the value is also carried as a string.
        /// </summary>
        [DataMember]
        public string Extra2Internal
        {
            get
            {
                try
                {
                    // Writes the number, not the name: a value of 2 gives "2", and a number the
                    // enum does not define is written as it stands.
                    return ((int) HostOperatingSystem).ToString();
                }
                catch
                {
                    return 0.ToString();
                }
            }
            set
            {
                try
                {
                    // Null or empty text resets the operating system to Unknown rather than
                    // leaving the previous value in place.
                    if (string.IsNullOrEmpty(value))
                    {
                        HostOperatingSystem = HostOperatingSystemType.Unknown;
                    }
                    else
                    {
                        var os = 0;
                        // Text that is not a whole int, such as "abc" or a number past int range,
                        // fails TryParse and leaves HostOperatingSystem as it was; a parsed number
                        // is cast without checking that the enum defines it, so "99" stores 99.
                        if (int.TryParse(value, out os))
                        {
                            HostOperatingSystem = (HostOperatingSystemType)os;
                        }
                    }
                }
                catch
                {
                    HostOperatingSystem = HostOperatingSystemType.Unknown;
                }

            }
        }
        #endregion

        #region Lifecycle

        /// <summary>
        /// Leaves every member at its type default: strings and Files are null and each enum holds
        /// its zero value. The data contract serializer does not run constructors, so deserialized
        /// records also start this way before their members are read.
        /// </summary>
        public BackupHistory()
        {
            // NOP 
        }

        /// <summary>
        /// Sets the two timestamps and starts the backup result, host type and operating system at
        /// Unknown; all other members keep their type defaults.
        /// </summary>
        public BackupHistory(DateTime operationTimestamp, DateTime versionTimestamp)
        {
            OperationTimestamp = operationTimestamp;
            // SpecifyKind relabels the value without shifting the clock time, so 10:00 passed as
            // Local is stored as 10:00 marked Utc.
            VersionTimestamp = DateTime.SpecifyKind(versionTimestamp, DateTimeKind.Utc);
            BackupResult = BaseResult.Unknown;
            HostType = HostType.Unknown;
            HostOperatingSystem = HostOperatingSystemType.Unknown;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a new random GUID in the 36-character hyphenated form; it does not set ID, so
        /// the caller assigns the result.
        /// </summary>
        public static string GenerateID()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// DateTime.CompareTo compares ticks and ignores Kind, so a Local and a Utc value with the
        /// same clock reading compare as equal. obj must not be null. Records with equal timestamps
        /// compare as 0, and List.Sort does not keep their input order.
        /// </summary>
        public int CompareTo(BackupHistory obj)
        {
            return this.OperationTimestamp.CompareTo(obj.OperationTimestamp);
        }

        /// <summary>
        /// Each field goes on its own line that begins with a carriage return and line feed; a null
        /// string prints as nothing after its label, except the members guarded with ?? that print
        /// N/A.
        /// </summary>
        public override string ToString()
        {
            var output = "\r\nBackup History Entry:";
            try
            {
                output += "\r\nClusterID: " + this.ClusterID;
                output += "\r\nClusterName: " + this.ClusterName;
                output += "\r\nHostID: " + this.HostID;
                output += "\r\nHostName: " + this.HostName;
                output += "\r\nHostType: " + this.HostType.ToString();
                output += "\r\nVirtualMachineID: " + this.VirtualMachineID;
                output += "\r\nVirtualMachineName: " + this.VirtualMachineName;
                output += "\r\nBackupResult: " + this.BackupResult.ToString();
                output += "\r\nVSSResult: " + this.VssResult.ToString();
                output += "\r\nManualBackup: " + this.ManualBackup.ToString();
                output += "\r\nFirstBackup: " + this.FirstBackup.ToString();
                output += "\r\nOperationTimestamp: " + this.OperationTimestamp.ToString();
                output += "\r\nVersionTimestamp: " + this.VersionTimestamp.ToString();
                output += "\r\nEndTime: " + this.EndTime.ToString();
                output += "\r\nActiveDuration: " + this.ActiveDuration.ToString();
                output += "\r\nTotalDuration: " + this.TotalDuration.ToString();
                output += "\r\nFileCount: " + this.FileCount.ToString();
                output += "\r\nChanges: " + this.Changes.ToString();
                output += "\r\nOriginalSize: " + this.OriginalSize.ToString();
                output += "\r\nDeltaSize: " + this.DeltaSize.ToString();
                output += "\r\nTransmittedSize: " + this.TransmittedSize.ToString();
                output += "\r\nFinalSize: " + this.FinalSize.ToString();
                output += "\r\nUncompressedWrittenData: " + this.UncompressedWrittenData.ToString();
                output += "\r\nECHash: " + this.ECHash;
                output += "\r\nErrorMessageEncoded: " + this.ErrorMessageEncoded;
                output += "\r\nGuestOsRestoreExtraInfo: " + this.GuestOsRestoreExtraInfo;
                output += "\r\nLabel: " + this.Label;
                output += "\r\nMaintained: " + this.Maintained.ToString();
                output += "\r\nVerification: " + this.Verification.ToString();
                output += "\r\nProductVersion: " + this.ProductVersion;
                output += "\r\nHostOperatingSystem: " + this.HostOperatingSystem.ToString();
                // ReferencePointId and CurrentSetSnapshotSystemId share one storage, so these two
                // lines always print the same value.
                output += "\r\nReferencePointId: " + (this.ReferencePointId ?? "N/A");
                output += "\r\nCdpBackupHistoryType: " + this.CdpBackupHistoryType.ToString();
                output += "\r\nCurrentSetSnapshotSystemId: " + (this.CurrentSetSnapshotSystemId ?? "N/A");
                output += "\r\nPreviousSetSnapshotSystemId: " + (this.PreviousSetSnapshotSystemId ?? "N/A");
                output += "\r\nConsistencyType: " + this.ConsistencyType.ToString();
                output += "\r\nConfigurationVersion: " + (this.ConfigurationVersion ?? "N/A");

                //Output VHD File Metadata
                output += "\r\nBackup Files:";
                // A null Files throws here, which sends control to the catch below after the
                // header fields are already written.
                foreach (var f in Files)
                {
                    output += "\r\n--- BackupFile: ---";
                    output += "\r\nSourceFilePath:" + f.SourceFilePath;
                    output += "\r\nPlatformFilePath:" + f.PlatformFilePath;
                    output += "\r\nVssFilePath:" + f.VssFilePath;
                    output += "\r\nBackupFileName:" + f.BackupFileName;
                    output += "\r\nDirectoryIdentifier:" + f.DirectoryIdentifier;
                    output += "\r\nOperationTimestamp:" + f.OperationTimestamp.ToString();
                    output += "\r\nVersionTimestamp:" + f.VersionTimestamp.ToString();
                    output += "\r\nPreviousTimestamp:" + f.PreviousTimestamp.ToString();
                    output += "\r\nSequenceNumber:" + f.SequenceNumber.ToString();
                    output += "\r\nExcluded:" + f.Excluded.ToString();
                    output += "\r\nFullBackupReason:" + f.FullBackupReason.ToString();
                    output += "\r\nModified:" + f.Modified.ToString();
                    output += "\r\nUpdated:" + f.Updated.ToString();
                    output += "\r\nTreatment:" + f.Treatment.ToString();
                    output += "\r\nOriginalSize:" + f.OriginalSize.ToString();
                    output += "\r\nDeltaSize:" + f.DeltaSize.ToString();
                    output += "\r\nTransmittedSize:" + f.TransmittedSize.ToString();
                    output += "\r\nFinalSize:" + f.FinalSize.ToString();
                    output += "\r\nUncompressedWrittenData:" + f.UncompressedWrittenData.ToString();
                    output += "\r\nMaintained:" + f.Maintained.ToString();
                    output += "\r\nChangeId:" + f.ChangeId;
                    output += "\r\nPreviousChangeId:" + f.PreviousChangeId;
                    output += "\r\nCBT Status:" + f.CbtStatus.ToString();
                    output += "\r\nKey:" + f.Key;
                    output += "\r\nOriginalDiskCapacity:" + f.OriginalDiskCapacity.ToString();
                    output += "\r\nAutoRecoveryFile:" + f.AutoRecoverFile.ToString();
                    output += "\r\nVHDBlockSize:" + f.VHDBlockSize.ToString();
                    output += "\r\nVHDSectorSize:" + f.VHDSectorSize.ToString();
                    // These three print N/A for both null and empty values, while the path and
                    // name fields above print an empty string for null.
                    output += "\r\nVHDIdentifier:" + ((string.IsNullOrEmpty(f.VHDIdentifier)) ? "N/A" : f.VHDIdentifier);
                    output += "\r\nCurrentFileSystemId:" + ((string.IsNullOrEmpty(f.CurrentFileSystemId)) ? "N/A" : f.CurrentFileSystemId);
                    output += "\r\nPreviousFileSystemId:" + ((string.IsNullOrEmpty(f.PreviousFileSystemId)) ? "N/A" : f.PreviousFileSystemId);
                }
            }
            catch (Exception ex)
            {
                // Keeps the text built so far and appends the exception message plus
                // object.ToString, which gives the full type name, so a failure part-way through
                // still yields a string.
                output += "\r\nCannot convert BackupHistory to string: " + ex.Message + " \r\n" + base.ToString();
            }
            return output;
        }

        /// <summary>
        /// Assigns through the indexer, so existing keys are overwritten instead of raising a
        /// duplicate-key error. Values go in as they are: Files and BackupIdentifier are stored as
        /// references, so later changes to them show in the map.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["BackupIdentifier"] = this.BackupIdentifier;
            props["ID"] = this.ID;
            props["OperationTimestamp"] = this.OperationTimestamp;
            props["VersionTimestamp"] = this.VersionTimestamp;
            props["TimezoneId"] = this.TimezoneId;
            props["TimezoneOffset"] = this.TimezoneOffset;
            props["EndTime"] = this.EndTime;
            props["ActiveDuration"] = this.ActiveDuration;
            props["TotalDuration"] = this.TotalDuration;
            props["DeltaSize"] = this.DeltaSize;
            props["FinalSize"] = this.FinalSize;
            props["OriginalSize"] = this.OriginalSize;
            props["TransmittedSize"] = this.TransmittedSize;
            props["VssResult"] = this.VssResult;
            props["BackupResult"] = this.BackupResult;
            props["ErrorMessageEncoded"] = this.ErrorMessageEncoded;
            props["OffsiteErrorCode"] = this.OffsiteErrorCode;
            props["Changes"] = this.Changes;
            props["Maintained"] = this.Maintained;
            props["FirstBackup"] = this.FirstBackup;
            props["ManualBackup"] = this.ManualBackup;
            props["Label"] = this.Label;
            props["ECHash"] = this.ECHash;
            props["ClusterID"] = this.ClusterID;
            props["ClusterName"] = this.ClusterName;
            props["HostID"] = this.HostID;
            props["HostName"] = this.HostName;
            props["HostType"] = this.HostType;
            props["VirtualMachineID"] = this.VirtualMachineID;
            props["VirtualMachineName"] = this.VirtualMachineName;
            props["Verification"] = this.Verification;
            props["GuestOsRestoreExtraInfo"] = this.GuestOsRestoreExtraInfo;
            props["UserDisplayName"] = this.UserDisplayName;
            props["ProductVersion"] = this.ProductVersion;
            props["HostOperatingSystem"] = this.HostOperatingSystem;
            props["VirtualMachineHardwareVersion"] = this.VirtualMachineHardwareVersion;
            props["BackupVersionFormat"] = this.BackupVersionFormat;
            props["ReferencePointId"] = this.ReferencePointId;
            props["CdpBackupHistoryType"] = this.CdpBackupHistoryType;
            props["ConsistencyType"] = this.ConsistencyType;
            props["CurrentSetSnapshotSystemId"] = this.CurrentSetSnapshotSystemId;
            props["PreviousSetSnapshotSystemId"] = this.PreviousSetSnapshotSystemId;
            props["UncompressedWrittenData"] = this.UncompressedWrittenData;
            // Read through its getter, so the map holds the operating system both as the enum
            // under HostOperatingSystem and as its number in text here.
            props["Extra2Internal"] = this.Extra2Internal;
            props["Files"] = this.Files;
            props["ConfigurationVersion"] = this.ConfigurationVersion;
        }

        #endregion
    }
}
