/*
 * Supplies the store service details and takes no arguments.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
    public interface IStoreServiceProvider
    {
        SblStoreServiceDetails GetStoreServiceDetails();
    }
}
