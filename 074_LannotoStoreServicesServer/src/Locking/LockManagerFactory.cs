/*
 * Keeps one LockManager per lock group ID, shared by every caller that asks for the same ID. Each
 * newly created manager has its PurgeLocks registered with the cleanup manager once. Managers are
 * never removed from the dictionary, so each group's manager lives as long as the factory.
 */
using System.Collections.Concurrent;
using Lannoto.Store.Services.Server.Cleanup;

namespace Lannoto.Store.Services.Server.Locking
{
    internal class LockManagerFactory
    {
        private readonly ConcurrentDictionary<string, LockManager> _lockManagers = new ConcurrentDictionary<string, LockManager>();
        private readonly ServiceCleanupManager _serviceCleanupManager;

        public LockManagerFactory(ServiceCleanupManager serviceCleanupManager)
        {
            _serviceCleanupManager = serviceCleanupManager;
        }

        public LockManager GetOrCreate(string lockGroupId)
        {
            LockManager newLockManager = null;

            var lockManager = _lockManagers.GetOrAdd(lockGroupId, bId =>
                {
                    newLockManager = new LockManager();
                    return newLockManager;
                });

            // GetOrAdd may run the factory on several racing threads but stores only one result.
            // Only the call whose own new manager was stored sees a match here. So PurgeLocks is
            // registered once per group, and discarded managers are never registered.
            if (ReferenceEquals(lockManager, newLockManager))
                _serviceCleanupManager.AddCleanupAction(lockManager.PurgeLocks);

            return lockManager;
        }
    }
}
