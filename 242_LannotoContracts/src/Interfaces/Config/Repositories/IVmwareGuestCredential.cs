/*
 * Write side of per-VM VMware guest credentials on top of the read interface: set a credential
 * object, or delete the one stored for a virtual machine database id.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IVmwareGuestCredential : IVmwareGuestCredentialRead
    {
        void Set(VmwareGuestCredential masterEncryptionKey);
        void Delete(string virtualMachineDbID);
    }
}
