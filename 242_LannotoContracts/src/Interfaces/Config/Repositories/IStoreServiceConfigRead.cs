/*
 * Read-only access to the store service configuration, returned as a single SblStoreServiceDetails
 * object.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IStoreServiceConfigRead
    {
        SblStoreServiceDetails Get();
    }
}
