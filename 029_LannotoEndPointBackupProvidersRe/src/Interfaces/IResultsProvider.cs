/*
 * Requires only a getter for an IBaseContext over IResultStoreUow.
 */
using Lannoto.Common.Database.Contract.Interface;

namespace Lannoto.EndPointBackup.Providers.ResultStore.Interfaces
{
    public interface IResultsProvider
    {
        IBaseContext<IResultStoreUow> DbContext { get; }
    }
}
