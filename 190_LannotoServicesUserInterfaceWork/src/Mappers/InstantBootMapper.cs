/*
 * Converts an active instant boot record, plus a status supplied separately, into the
 * ActiveInstantBootBrief used by the user interface. Fields are copied one to one, with enum
 * values cast to int.
 */
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class InstantBootMapper
    {
        /// <summary>
        /// Host fields come from two sources. HostId, HostLabel, HostType and ClusterId describe
        /// the VM's original host, while HostAddress and HostName describe the restored host.
        /// Likewise, VirtualMachineName is the restored name but VirtualMachineSystemId is the
        /// original one.
        /// </summary>
        public static ActiveInstantBootBrief Map(Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot activeInstantBoot, InstantBootStatus instantBootStatus)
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
