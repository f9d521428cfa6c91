/*
 * Declares a general file cleanup plus per-entity deletion of metadata and realm files, each
 * returning a bool.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface IRealmCleanupProvider
    {
        void CleanupFiles();
        bool DeleteEntityMetadataFiles(EntityIdentifier entity);
        bool DeleteEntityRealmFiles(EntityIdentifier entity);
    }
}
