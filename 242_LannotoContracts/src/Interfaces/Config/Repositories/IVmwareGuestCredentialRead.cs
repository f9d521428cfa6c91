/*
 * Read-only lookup of the VMware guest credential stored for one virtual machine database id.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IVmwareGuestCredentialRead
    {
        VmwareGuestCredential Get(string VirtualMachineDbId);
    }
}
