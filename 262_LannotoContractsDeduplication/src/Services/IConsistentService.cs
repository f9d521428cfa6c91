using System;
using System.ServiceModel;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Contracts.Deduplication.Services
{
    /// <summary>
    /// Consistency service of the S3 deduplication stores: one session per job and backup location,
    /// opened by Initialize and closed by Shutdown. It holds shared/exclusive locks on object keys
    /// (each lock may carry a small piece of data, such as the checksum of the locked object), the
    /// realm in use and the blocks deleted while the location is in deleting-blocks mode.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IConsistentService
    {
        [OperationContract(IsInitiating = true)]
        void Initialize(string jobId, string authToken, string backupLocationId);

        /// <summary>
        /// Releases what the session still holds and ends it.
        /// </summary>
        [OperationContract(IsInitiating = false, IsTerminating = true)]
        int Shutdown();

        /// <summary>
        /// On success the result carries the data last stored with the lock, if any.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        LockResult AcquireLock(LockMode lockMode, string key, TimeSpan timeout);

        [OperationContract(IsInitiating = false)]
        bool ReleaseLock(string key);

        /// <summary>
        /// Stores data with a lock the session holds and returns what is stored.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        byte[] SetLockData(string key, byte[] lockData);

        /// <summary>
        /// Returns how many of the keys were deleted.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        uint DeleteLocks(string[] keys);

        [OperationContract(IsInitiating = false)]
        uint DeleteLocksByPrefix(string keyPrefix);

        [OperationContract(IsInitiating = false)]
        DateTimeOffset GetNow();

        /// <summary>
        /// The longest time a lock is held without being renewed.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        TimeSpan GetTimeout();

        [OperationContract(IsInitiating = false)]
        void SetRealm(Guid realmId);

        [OperationContract(IsInitiating = false)]
        void EnterDeletingBlocksMode();

        [OperationContract(IsInitiating = false)]
        void LeaveDeletingBlocksMode();

        [OperationContract(IsInitiating = false)]
        void AddDeletedBlocks(byte[][] blockChecksums);

        [OperationContract(IsInitiating = false)]
        bool WasBlockDeleted(byte[] blockChecksum);

        [OperationContract(IsInitiating = false)]
        bool HasDeletedBlocks();
    }
}
