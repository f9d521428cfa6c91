/*
 * Flattens an active instant boot record, together with a status supplied separately, into an
 * ActiveInstantBootBrief whose enums are stored as ints.
 */
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using ActiveInstantBoot = Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class InstantBootMapper
    {
        /// <summary>
        /// Cluster, host id, label, host type and VM system id are taken from the Original fields,
        /// while host address, host name and VM name are taken from the Restored fields, so one
        /// brief mixes source and restored identity.
        /// </summary>
        public static ActiveInstantBootBrief Map(ActiveInstantBoot activeInstantBoot, InstantBootStatus instantBootStatus)
        {
            return new ActiveInstantBootBrief
            {
                ClusterId = activeInstantBoot.OriginalClusterId,
                HostAddress = activeInstantBoot.RestoredHostAddress,
                HostId = activeInstantBoot.OriginalHostId,
                HostLabel = activeInstantBoot.OriginalHostLabel,
                HostName = activeInstantBoot.RestoredHostName,
                HostType = activeInstantBoot.OriginalHostType,
                Id = activeInstantBoot.Id,
                Status = (int)instantBootStatus,
                VirtualMachineSystemId = activeInstantBoot.OriginalVmSystemId,
                VirtualMachineName = activeInstantBoot.RestoredVirtualMachineName,
                InstantBootType = (int)activeInstantBoot.InstantBootType,
                RestoredVhdRestorePath = activeInstantBoot.RestoredVhdRestorePath,
                RestoredDatastoreName = activeInstantBoot.RestoredDatastoreName
            };
        }
    }
}
