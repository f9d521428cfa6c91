/*
 * Extends EntityRestoreDetails with what a restore view shows about one virtual machine: naming,
 * host and cluster, versions, status and whether restore is allowed. The machine's identity lives
 * in the inherited Entity, and VirtualMachine together with the system, cluster and customer id
 * properties reads and writes it. These are not data members, so they travel only inside Entity.
 * Instances sort and print by machine name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Vmb.SharedContracts.Data.BackupData
{
    [DataContract]
    public class VirtualMachineRestoreDetails : EntityRestoreDetails, IComparable<VirtualMachineRestoreDetails>
    {
        [DataMember]
        public string UserId { get; set; }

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
        /// Sets empty lists and names and Unknown states, and the disallow reason starts at
        /// RestoreImport, not None. The data contract serializer does not run this constructor, so
        /// these defaults hold only for instances built in code.
        /// </summary>
        public VirtualMachineRestoreDetails()
        {
            VirtualMachineName = "";
            Versions = new List<DateTime>();
            RestoreStatus = VirtualMachineRestoreStatus.Unknown;
            AllowRestoreOverwrite = false;
            VmDisallowRestoreReason = VmDisallowRestoreReasonType.RestoreImport;
            HostType = HostType.Unknown;
            VirtualMachineHardwareVersion = "";
            HostOperatingSystem = HostOperatingSystemType.Unknown;
            VersionDetails = new List<VersionDetails>();
        }

        /// <summary>
        /// Sorts by name using the current culture's string rules, treating a null name as empty;
        /// other must not be null.
        /// </summary>
        public int CompareTo(VirtualMachineRestoreDetails other)
        {
            return (VirtualMachineName ?? "").CompareTo(other.VirtualMachineName ?? "");
        }

        /// <summary>
        /// Reads VirtualMachineSystemId, so it needs Entity to hold an identifier.
        /// </summary>
        public override string ToString()
        {
            return VirtualMachineName + " " + VirtualMachineSystemId;
        }

        /// <summary>
        /// IsLocked has the same value as Locked, so the two compare equal.
        /// </summary>
        public enum VirtualMachineRestoreStatus
        {
            Unknown,
            Ready,
            NeverBackedUp,
            Locked,
            Error,
            RepositoryUnavailable,
            // The offsite server library's (264) name.
            IsLocked = Locked,
        }

        public enum ClientVersionType
        {
            Version4,
            Version5
        }

        public enum VmDisallowRestoreReasonType
        {
            None,
            NotRunningOnCurrentNode,
            RestoreImport
        }

        public VirtualMachineIdentifier VirtualMachine
        {
            // Casts the inherited Entity, so it returns null when Entity is null and expects
            // Entity to hold what this setter stored.
            get { return (VirtualMachineIdentifier)Entity; }
            set { Entity = value; }
        }

        public string VirtualMachineSystemId
        {
            // Has no null check, so reading it before an identifier is set throws; the setters of
            // this and the two properties below create an empty VirtualMachineIdentifier first, so
            // any of them can be set in any order.
            get { return VirtualMachine.MachineId; }
            set
            {
                if (VirtualMachine == null)
                {
                    VirtualMachine = new VirtualMachineIdentifier();
                }
                VirtualMachine.MachineId = value;
            }
        }

        public string ClusterId
        {
            get { return VirtualMachine.ClusterId; }
            set
            {
                if (VirtualMachine == null)
                {
                    VirtualMachine = new VirtualMachineIdentifier();
                }
                VirtualMachine.ClusterId = value;
            }
        }

        public string CustomerId
        {
            get { return VirtualMachine.CustomerId; }
            set
            {
                if (VirtualMachine == null)
                {
                    VirtualMachine = new VirtualMachineIdentifier();
                }
                VirtualMachine.CustomerId = value;
            }
        }

    }
}
