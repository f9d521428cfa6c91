/*
 * Exposes a read-only database context typed to the catalogue unit of work.
 */
using Lannoto.Common.Database.Contract.Interface;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces
{
    public interface ICatalogueProvider
    {
        IBaseContext<ICatalogueStoreUow> DbContext { get; }
    }
}
