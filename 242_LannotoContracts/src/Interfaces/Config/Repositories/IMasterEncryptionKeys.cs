/*
 * Write side of master encryption key storage, extending the no-argument read of
 * IMasterEncryptionKeysRead. It adds upsert from a password, delete by id, listing of available
 * keys as strings, last-used updates, and removal of stale keys older than a TimeSpan.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IMasterEncryptionKeys : IMasterEncryptionKeysRead
    {
        void Upsert(string password);
        void Delete(string masterEncryptionKeyId);
        List<string> GetAllAvailableKeys();
        void UpdateLastUsed(string masterEncryptionKey);
        void DeleteStaleKeys(TimeSpan retentionPeriod);
    }
}
