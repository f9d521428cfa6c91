using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// This is one restorable point in time for a machine, with its disks. The list starts empty so
    /// callers can add to it without a null check.
    /// </summary>
    [DataContract]
    public class VersionDetails
    {
        public VersionDetails()
        {
            this.VersionRestoreDiskDetails = new List<VersionRestoreDiskDetails>();
            // Unknown is set explicitly because an unset value counts as current. Setting it keeps
            // a newly built object from being read as a known consistency type.
            this.ConsistencyType = BackupHistoryConsistencyType.Unknown;
            this.CdpBackupHistoryType = CdpBackupHistoryType.Unknown;
        }

        [DataMember]
        public DateTime Version { get; set; }
        [DataMember]
        public int TimezoneOffset { get; set; }
        [DataMember]
        public string TimezoneId { get; set; }
        [DataMember]
        public BackupVersionFormat VersionFormat { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public Guid RealmId { get; set; }
        [DataMember]
        public RealmSelector RealmSelector { get; set; }
        [DataMember]
        public List<VersionRestoreDiskDetails> VersionRestoreDiskDetails { get; set; }
        /// <summary>
        /// For backward compatibility, the default will be considered as current. The enum is used to make it possible to recognize even this value rather then assuming current.
        /// </summary>
        [DataMember]
        public BackupHistoryConsistencyType ConsistencyType { get; set; }
        /// <summary>
        /// Default means that it is not set but current hardware versions will data will not have it. The main purpose is to differentiate CDP based on file version.
        /// </summary>
        [DataMember]
        public CdpBackupHistoryType CdpBackupHistoryType { get; set; }
    }


    [DataContract]
    public class VersionRestoreDiskDetails
    {
        /// <summary>
        /// This constant is a version string and nothing in this class compares against it.
        /// </summary>
        public const string MinimumSupportedVersion = "7.5.6.0";

        #region Properties
        [DataMember]
        public string SourceFilepath { get; set; }
        [DataMember]
        public string PlatformFilepath { get; set; }
        [DataMember]
        public string PlatformFilename { get; set; }
        [DataMember]
        public string BackupFilename { get; set; }
        [DataMember]
        public string ParentFilename { get; set; }
        [DataMember]
        public bool IsParent { get; set; }
        [DataMember]
        public bool IsRoot { get; set; }
        [DataMember]
        public RestoreDiskNotSupportedReason NotSupportedReason { get; set; }
        #endregion


        public VersionRestoreDiskDetails()
        {
        }
    }

    /// <summary>
    /// The restore view of one virtual machine. Sorting orders machines by name.
    /// </summary>
    [DataContract]
    public class VirtualMachineRestoreDetails : IComparable<VirtualMachineRestoreDetails>
    {

        public enum VmDisallowRestoreReasonType
        {
            None = 0,
            /// <summary>
            /// The numeric values are exchanged between parties, so existing numbers must not be
            /// reassigned.
            /// </summary>
            NotRunningOnCurrentNode = 1,
            RestoreImport = 2
        }

        public enum ClientVersionType
        {
            Version4 = 0,
            Version5 = 1,
        }


        #region Enums

        /// <summary>
        /// Values after NeverBackedUp are implicit: Locked is 3, Error is 4 and
        /// RepositoryUnavailable is 5. Inserting a member above them shifts those numbers for
        /// anyone already exchanging them.
        /// </summary>
        public enum VirtualMachineRestoreStatus
        {
            /// <summary>
            /// The status of this virtual machine has not yet been determined.
            /// </summary>
            /// <remarks>
            /// This status is used by the client when the application was unable to match a VM (ie. name has changed).
            /// </remarks>
            Unknown = 0,
            /// <summary>
            /// Restore status is Ready.
            /// </summary>
            Ready = 1,
            /// <summary>
            /// This virtual machine has never been backued up.
            /// </summary>
            NeverBackedUp = 2,
            /// <summary>
            /// This virtual machine cannot be restored because we are unable
            /// to determine if it was modified since the pre11migrate switch.
            /// </summary>
            Locked,
            /// <summary>
            /// An error has occurred when this restore status is under progress.
            /// </summary>
            Error,
            /// <summary>
            /// Source repository is not available
            /// </summary>
            RepositoryUnavailable
        }

        #endregion


        #region Properties
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string UserId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string ClusterName { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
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
        public string VirtualMachineHardwareVersion { get; set; }

        /// <summary>
        /// Versions and VersionDetails are separate lists and nothing keeps them in step.
        /// </summary>
        [DataMember]
        public List<DateTime> Versions { get; set; }
        /// <summary>
        /// Holds the version details, including the "Real Realm ID" and the original version timestamp.
        /// Versions is still a valid property but is less meaningful as its values are moved into the VersionDetails property.
        /// </summary>
        [DataMember]
        public List<VersionDetails> VersionDetails { get; set; }

        [DataMember]
        public VirtualMachineRestoreStatus RestoreStatus { get; set; }
        [DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }
        /// <summary>
        /// This property is set with last backup result to indicate the issues during last backup operation
        /// </summary>
        [DataMember]
        public BaseResult LatestBackupResult { get; set; }

        /// <summary>
        /// For legacy compability reasons, null will be translated as false
        /// </summary>
        [DataMember]
        public Boolean AllowRestoreOverwrite { get; set; }  // for update-rc

        /// <summary>
        /// Suggested restore has a reason why the user is not allowed to overwrite restore. client side will display that reason to user.
        /// </summary>
        [DataMember]
        public VmDisallowRestoreReasonType VmDisallowRestoreReason { get; set; }

        [DataMember]
        public ClientVersionType ClientVersion { get; set; }
        #endregion

        public VirtualMachineRestoreDetails()
        {
            this.VirtualMachineName = "";
            this.Versions = new List<DateTime>();
            this.RestoreStatus = VirtualMachineRestoreStatus.Unknown;
            this.AllowRestoreOverwrite = false;
            // The reason defaults to RestoreImport, not None, while AllowRestoreOverwrite defaults
            // to false. The two defaults agree that overwriting is not allowed.
            this.VmDisallowRestoreReason = VmDisallowRestoreReasonType.RestoreImport;
            this.HostType = HostType.Unknown;
            // An empty string rather than null, so readers that compare or parse this value do not
            // have to handle null.
            this.VirtualMachineHardwareVersion = "";//For backward compatibility we set a default value
            this.HostOperatingSystem = HostOperatingSystemType.Unknown;
            this.VersionDetails = new List<VersionDetails>();
        }

		public int CompareTo(VirtualMachineRestoreDetails other)
		{
			// A null name sorts the same as an empty one. The comparison uses the current culture,
			// so the order can differ between machines with different culture settings, and a null
			// other throws.
			return (VirtualMachineName ?? "").CompareTo(other.VirtualMachineName ?? "");
		}
    }
}
