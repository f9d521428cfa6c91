/*
 * Hands out a custom file entry manager for one store entity, working in the given temporary
 * folder.
 */
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Controllers.Common.Contracts
{
    public interface ICustomFileEntryManagerFactory
    {
        ICustomFileEntryManager GetCustomFileEntryManager(EntityIdentifier entity, string tempFolder);
    }
}
