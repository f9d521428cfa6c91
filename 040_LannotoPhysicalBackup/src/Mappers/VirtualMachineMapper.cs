/*
 * Converts an API virtual machine restore setting into the agent's VirtualMachineSettings. It
 * returns null for null input, maps Location through ToLocationDetails and copies RAM and name
 * unchanged.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Restore;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class VirtualMachineMapper
    {
        public static VirtualMachineSettings ToVirtualMachineSettings(this VirtualMachineSettingsBrief vm)
        {
            if (vm == null)
            {
                return null;
            }

            return new VirtualMachineSettings
            {
                Ram = vm.Ram,
                Name = vm.Name,
                Location = vm.Location.ToLocationDetails(),
            };
        }
    }
}
