/*
 * Storage client retry policy that retries only while the target table or container is still being
 * deleted. Each retry waits a fixed interval, and the count is capped.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    public class ParentCreationRetryPolicy : IRetryPolicy
    {
        private const int TimeoutSeconds = 120;
        private const int BackoffSeconds = 3;
        private const int MaxRetries = 40;
        /// <summary>
        /// Holds no state, so each operation can get a fresh copy without any counters being
        /// carried over.
        /// </summary>
        public IRetryPolicy CreateInstance() 
            => new ParentCreationRetryPolicy();

        public bool ShouldRetry(int currentRetryCount, int statusCode, Exception lastException, out TimeSpan retryInterval, OperationContext operationContext)
        {
            retryInterval = TimeSpan.Zero;
            // The cap and the fixed wait give at most 40 retries of 3 seconds each, about 120
            // seconds of waiting.
            if(currentRetryCount >= MaxRetries)
            {
                return false;
            }

            // we only retry when the parent(table, container) doesn't exist. Observed error code: 
            // For tables: TableBeingDeleted
            // For containers: ContainerBeingDeleted
            if (lastException is StorageException storageException)
            {
                // The interval is set before the error code is checked, but it only matters when
                // the method returns true.
                retryInterval = TimeSpan.FromSeconds(BackoffSeconds);
                switch (storageException.RequestInformation?.ExtendedErrorInformation?.ErrorCode)
                {
                    case "TableBeingDeleted":
                    case "ContainerBeingDeleted":
                        return true;
                    default:
                        return false;
                }
            }

            // Errors that are not storage exceptions, such as timeouts raised by other code, are
            // never retried.
            return false;
        }
    }
}
