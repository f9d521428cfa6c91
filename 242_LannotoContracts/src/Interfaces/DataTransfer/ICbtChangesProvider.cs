/*
 * Declares a database of changed blocks, each stored as a long offset and an int length. Changes
 * can be added as plain inserts or, when upsert is true, as upserts. The database can be closed
 * and also reordered for Hyper-V from an old database into a new one.
 */
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.DataTransfer
{
    public interface ICbtChangesProvider
    {
        void CreateDatabase(string path, ILogProvider logProvider);
        void AddCbtChange(long offset, int length, bool upsert = false);
        void CloseCbtChanges();
        void ReorderChangesHyperVCbt(string oldDb, string newDb, ILogProvider logProvider);
    }
}
