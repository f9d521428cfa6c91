/*
 * Repository contract for links between virtual machines and offsite backup location pools. Links
 * can be listed all at once, per virtual machine (as objects or as pool ids only), or for a set of
 * pool ids. They are inserted with an isDefault flag that defaults to false, updated singly or in
 * bulk, and deleted by link id. A clear and get pair covers the secondary default location,
 * returning a bool and a list of string ids.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IVirtualMachineOffsiteLocationPools
    {
        List<VirtualMachineOffsiteLocationPool> Get();
        List<VirtualMachineOffsiteLocationPool> GetByVirtualMachineId(string virtualMachineId);
        List<string> GetPoolIdsByVirtualMachineId(string virtualMachineId);
        List<VirtualMachineOffsiteLocationPool> GetByBackupLocationPoolIds(IEnumerable<string> backupLocationPoolIds);
        void Insert(VirtualMachineOffsiteLocationPool virtualMachineOffsiteLocationPool, bool isDefault = false);
        void Update(VirtualMachineOffsiteLocationPool virtualMachineOffsiteLocationPool);
        void Update(IEnumerable<VirtualMachineOffsiteLocationPool> virtualMachineOffsiteLocationPools);
        void Delete(string virtualMachineOffsiteLocationPoolId);
        bool ClearVirtualMachineSecondaryDefaultLocation();
        List<string> GetVirtualMachineSecondaryDefaultLocation();
    }
}
