using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Config.Repositories
{
    public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
    {
    }
}
