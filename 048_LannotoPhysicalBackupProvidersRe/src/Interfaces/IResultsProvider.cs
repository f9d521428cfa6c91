/*
 * Exposes the result-store database context through a read-only property.
 */
namespace Lannoto.PhysicalBackup.Providers.ResultStore.Interfaces
{
    using Lannoto.Common.Database.Contract.Interface;

    public interface IResultsProvider
    {
        IBaseContext<IResultStoreUow> DbContext { get;  }
    }
}
