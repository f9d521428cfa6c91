/*
 * Data contract listing what can be restored for one virtual machine: its host and cluster,
 * repository, backup versions and restore status. Instances order by machine name through
 * CompareTo, so a plain List.Sort arranges them by name under the current culture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public class VirtualMachineRestoreDetails : IComparable<VirtualMachineRestoreDetails>
    {
        /// <summary>
        /// Members run 0 to 5 in order; the aliases below share those numbers, and
        /// UsedByAnotherProduct_MightHaveRestorables takes 6, the next free value.
        /// </summary>
        public enum VirtualMachineRestoreStatus
        {
            Unknown,
            Ready,
            NeverBackedUp,
            Locked,
            Error,
            RepositoryUnavailable,
            // The offsite server library's (264) names.
            Restoreable = Ready,
            IsLocked = Locked,
            CannotRestore_NoVersions = NeverBackedUp,
            CannotRestore_Exception = Error,
            UsedByAnotherProduct_MightHaveRestorables = 6,
        }

        public enum VmDisallowRestoreReasonType
        {
            None,
            NotRunningOnCurrentNode,
            RestoreImport
        }

        /// <summary>
        /// Version4 is 0, so a ClientVersion that is never set stays Version4.
        /// </summary>
        public enum ClientVersionType
        {
            Version4,
            Version5,
            // Appended for the offsite server library (264), which names them.
            Version6 = 2,
        }

        public VirtualMachineRestoreDetails()
        {
            // Name and hardware version start as empty strings and both lists start empty; the
            // other strings stay null.
            VirtualMachineName = "";
            Versions = new List<DateTime>();
            RestoreStatus = VirtualMachineRestoreStatus.Unknown;
            AllowRestoreOverwrite = false;
            // A new instance starts with RestoreImport, not None, as its disallow reason.
            VmDisallowRestoreReason = VmDisallowRestoreReasonType.RestoreImport;
            HostType = HostType.Unknown;
            VirtualMachineHardwareVersion = "";
            HostOperatingSystem = HostOperatingSystemType.Unknown;
            VersionDetails = new List<VersionDetails>();
        }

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

        [DataMember]
        public List<DateTime> Versions { get; set; }

        [DataMember]
        public List<VersionDetails> VersionDetails { get; set; }

        [DataMember]
        public VirtualMachineRestoreStatus RestoreStatus { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }

        [DataMember]
        public BaseResult LatestBackupResult { get; set; }

        [DataMember]
        public bool AllowRestoreOverwrite { get; set; }

        [DataMember]
        public VmDisallowRestoreReasonType VmDisallowRestoreReason { get; set; }

        [DataMember]
        public ClientVersionType ClientVersion { get; set; }
        
        /// <summary>
        /// Null names count as empty, so a null name sorts before any non-empty one, and
        /// string.CompareTo compares under the current culture. Example: null against "Alpha"
        /// becomes "" against "Alpha" and returns a negative number. other must not be null.
        /// </summary>
        public int CompareTo(VirtualMachineRestoreDetails other)
        {
            var vmName = VirtualMachineName ?? "";
            var otherVmName = other.VirtualMachineName ?? "";
            return vmName.CompareTo(otherVmName);
        }
    }
}
