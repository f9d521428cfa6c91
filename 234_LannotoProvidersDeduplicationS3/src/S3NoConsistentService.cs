/*
 * Implements IConsistentService with no coordination at all. Lock requests succeed without lock
 * data and lock data is echoed back. The block-deletion operations throw NotSupportedException,
 * except HasDeletedBlocks, which reports none.
 */
namespace Lannoto.Providers.Deduplication.S3
{
    using System;

    using Lannoto.Contracts.Deduplication.Services;
    using Lannoto.Store.Services.Contracts;

    public class S3NoConsistentService : IConsistentService
    {
        /// <summary>
        /// Every mode, key and timeout gets Success true with null LockData, so concurrent callers
        /// are never kept out of each other's way.
        /// </summary>
        public LockResult AcquireLock(LockMode lockMode, string key, TimeSpan timeout)
        {
            return new LockResult
            {
                Success = true,
                LockData = null
            };
        }

        public void AddDeletedBlocks(byte[][] blockChecksums)
        {
            throw new NotSupportedException();
        }

        public uint DeleteLocks(string[] keys)
        {
            throw new NotImplementedException();
        }

        public uint DeleteLocksByPrefix(string keyPrefix)
        {
            throw new NotImplementedException();
        }

        public void EnterDeletingBlocksMode()
        {
            throw new NotSupportedException();
        }

        public DateTimeOffset GetNow()
        {
            // DateTime.Now is local time, and the implicit conversion gives a DateTimeOffset
            // carrying the machine's local offset.
            return DateTime.Now;
        }

        public TimeSpan GetTimeout()
        {
            return TimeSpan.FromMinutes(5);
        }

        public bool HasDeletedBlocks()
        {
            return false;
        }

        public void Initialize(string jobId, string authToken, string backupLocationId)
        {
        }

        public void LeaveDeletingBlocksMode()
        {
            throw new NotSupportedException();
        }

        public bool ReleaseLock(string key)
        {
            return true;
        }

        /// <summary>
        /// Nothing is stored; the input array is returned as is.
        /// </summary>
        public byte[] SetLockData(string key, byte[] lockData)
        {
            return lockData;
        }

        public void SetRealm(Guid realmId)
        {
        }

        public int Shutdown()
        {
            return 0;
        }

        public bool WasBlockDeleted(byte[] blockChecksum)
        {
            throw new NotSupportedException();
        }
    }
}
