/*
 * Gathers the inputs for one physical server restore: source and target backup locations, the
 * server, the backup version, the restore type, virtual machine settings, the disks to restore and
 * host details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerRestoreDetails
    {
        [DataMember] public PhysicalServerBackupLocation SourceBackupLocation { get; set; }

        [DataMember] public PhysicalServerRestorableServer PhysicalServer { get; set; }

        [DataMember] public PhysicalServerBackupVersion BackupVersion { get; set; }

        [DataMember] public PhysicalServerBackupLocation TargetBackupLocation { get; set; }

        /// <summary>
        /// Nothing here ties PhysicalServerRestoreType to which of the later members are filled;
        /// any of them may be set or left null.
        /// </summary>
        [DataMember] public PhysicalServerRestoreType PhysicalServerRestoreType { get; set; }

        [DataMember] public PhysicalServerVirtualMachineRestoreDetails VirtualMachineRestoreDetails { get; set; }

        [DataMember] public List<PhysicalServerRestorableDisk> RestorableDisks { get; set; }

        [DataMember] public PhysicalServerHostDetails HostDetails { get; set; }
    }
}
