/*
 * Maps virtual machine records between the shared config model and the config cache model, and
 * derives cluster-scoped VM identifiers. Going to the cache, the repository pools are reduced to
 * their ID keys. Coming back, the pools are not rebuilt from those keys but taken from the caller
 * as arguments. Backup settings are passed through Clone in both directions.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Mappers.VirtualMachine
{
    using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;

    using VirtualMachine = Lannoto.Contracts.Data.ConfigCache.VirtualMachine;

    public static class VirtualMachineMapper
    {
        /// <summary>
        /// Pairs the VM's system id with a cluster id given by the caller; the VM itself supplies
        /// no cluster.
        /// </summary>
        public static ClusterVmIdentifier ToClusterVmIdentifier(this VirtualMachineBase vm, string clusterId)
        {
            return new ClusterVmIdentifier
            {
                ClusterId = clusterId,
                VirtualMachineSystemId = vm.VirtualMachineSystemId
            };
        }

        public static ClusterVmIdentifier ToClusterVmIdentifier(this EntityIdentifier entity)
        {
            // Only entities typed as virtual machines are accepted, and every other type throws
            // NotSupportedException naming that type.
            if (entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
            {
                // The cast relies on EntityType, so an object that reports VirtualMachine but is
                // not a VirtualMachineIdentifier throws InvalidCastException here. MachineId
                // becomes the system id.
                var vm = (VirtualMachineIdentifier) entity;
                return new ClusterVmIdentifier
                {
                    VirtualMachineSystemId = vm.MachineId,
                    ClusterId = vm.ClusterId
                };
            }
            throw new NotSupportedException($"Entity type {entity.EntityType} not supported");
        }

        public static VirtualMachine ToVirtualMachine(this Vmb.SharedContracts.Data.Config.VirtualMachine vm)
        {
            var backupConfig = new VirtualMachine
            {
                Id = vm.ID,
                HostId = vm.HostId,
                BackupSettings = vm.BackupSettings.Clone(),
                EncryptionKeyOverride = vm.EncryptionKeyOverride,
                HostLabel = vm.HostLabel,
                LastKnowNodeCache = vm.LastKnowNodeCache,
                VirtualMachineName = vm.VirtualMachineName,
                VirtualMachineSystemId = vm.VirtualMachineSystemId,
                VirtualMachineType = vm.VirtualMachineType,
            };

            // Absent pools give null keys. A null secondary pool list stays null rather than
            // becoming empty, while an empty list gives an empty key list.
            backupConfig.PrimaryBackupLocationPoolFk = vm.PrimaryRepositoryPool?.ID;
            backupConfig.SecondaryBackupLocationPoolFks = vm.SecondaryRepositoryPools?.Select(pool => pool.ID).ToList();
            backupConfig.ReplicationBackupLocationPoolFk = vm.ReplicationRepositoryPool?.ID;
            backupConfig.LicenseId = vm.LicenseId;
            return backupConfig;
        }

        /// <summary>
        /// The cache model holds only pool keys, so callers resolve the pools themselves and pass
        /// them in, and any pool left out stays null on the result. Only the primary key is copied,
        /// into PrimaryBackupLocationId; the secondary and replication keys are not.
        /// </summary>
        public static Vmb.SharedContracts.Data.Config.VirtualMachine ToVirtualMachine(this VirtualMachine vm,
            BackupLocationPool primaryPool = null, List<BackupLocationPool> secondaryPools = null,
            BackupLocationPool replicationPool = null)
        {
            // A null cache record maps to null instead of throwing.
            if (vm == null) return null;

            var virtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
            {
                ID = vm.Id,
                HostId = vm.HostId,
                BackupSettings = vm.BackupSettings.Clone(),
                EncryptionKeyOverride = vm.EncryptionKeyOverride,
                HostLabel = vm.HostLabel,
                LastKnowNodeCache = vm.LastKnowNodeCache,
                VirtualMachineName = vm.VirtualMachineName,
                VirtualMachineSystemId = vm.VirtualMachineSystemId,
                VirtualMachineType = vm.VirtualMachineType,
                PrimaryBackupLocationId = vm.PrimaryBackupLocationPoolFk,
                PrimaryRepositoryPool = primaryPool,
                SecondaryRepositoryPools = secondaryPools,
                ReplicationRepositoryPool = replicationPool,
                LicenseId = vm.LicenseId
            };
            return virtualMachine;
        }

        /// <summary>
        /// Maps each record without pools, so every result has null pool references. Null records
        /// become null entries, and a null sequence makes Select throw ArgumentNullException.
        /// </summary>
        public static List<Vmb.SharedContracts.Data.Config.VirtualMachine> ToVirtualMachine(this IEnumerable<VirtualMachine> vms)
        {
            return vms.Select(s => s.ToVirtualMachine()).ToList();
        }
    }
}
