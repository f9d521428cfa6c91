/*
 * Extends the base unit of work with access to the catalogue repository.
 */
using Lannoto.Common.Database.Contract.Interface;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces
{
    public interface ICatalogueStoreUow : IBaseUow
    {
        ICatalogue Catalogue { get; }
    }
}
