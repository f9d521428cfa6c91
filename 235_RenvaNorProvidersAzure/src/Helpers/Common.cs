using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Providers.Azure.Data;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.RetryPolicies;
using System;
using System.Linq;

namespace RenvaNor.Providers.Azure.Helpers
{
    /// <summary>
    /// Builds storage accounts, credentials, access conditions and request options. Blob and table
    /// clients come from separate SDKs, so each has its own types.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// This method helps you create a storage account from your connection string.
        /// </summary>
        /// <param name="account">instance of CloudAccountDetails</param>
        /// <returns>CloudStorageAccount</returns>
        public static Microsoft.Azure.Storage.CloudStorageAccount CreateStorageAccountFromConnectionString(
            this CloudAccountDetails account)
        {
            // Parse throws if the connection string is malformed. It does not return null.
            return Microsoft.Azure.Storage.CloudStorageAccount.Parse(account.ConnectionString);
        }

        /// <summary>
        /// This method helps you create a table storage account from your connection string.
        /// </summary>
        /// <param name="account">instance of CloudAccountDetails</param>
        /// <returns>CloudStorageAccount</returns>
        public static Microsoft.Azure.Cosmos.Table.CloudStorageAccount CreateTableAccountFromConnectionString(
            this CloudAccountDetails account)
        {
            // The same connection string is parsed by the table SDK, because its account type
            // differs from the blob SDK's.
            return Microsoft.Azure.Cosmos.Table.CloudStorageAccount.Parse(account.ConnectionString);
        }

        /// <summary>
        /// This method helps you create table storage credentials from a sas token.
        /// </summary>
        /// <param name="token">sas string token</param>
        /// <returns>StorageCredentials</returns>
        public static Microsoft.Azure.Cosmos.Table.StorageCredentials CreateStorageAccountFromConnectionString(string token)
        {
            return new Microsoft.Azure.Cosmos.Table.StorageCredentials(token);
        }

        /// <summary>
        /// This method returns an access condition with the current session lease Id.
        /// </summary>
        /// <param name="sessionId">Whose session is this</param>
        /// <returns>AccessCondition</returns>
        public static Microsoft.Azure.Storage.AccessCondition GetAccessCondition(this Guid sessionId)
        {
            // The session Guid is used as the lease id. Any write under this condition fails
            // unless the container or blob is leased with that same id.
            return new Microsoft.Azure.Storage.AccessCondition { LeaseId = sessionId.ToString() };
        }

        /// <summary>
        /// This method returns an access condition without any lease Id.
        /// </summary>
        /// <returns>AccessCondition</returns>
        public static Microsoft.Azure.Storage.AccessCondition GetAccessCondition()
        {
            return new Microsoft.Azure.Storage.AccessCondition();
        }

        /// <summary>
        /// This method returns the blob request options used for blob operations
        /// </summary>
        public static BlobRequestOptions GetBlobRequestOptionsWithShortExecutionTimeout()
        {
            // Both blob option sets share the retry settings: a 10000 ms back-off and 3 retries.
            // Only the total execution time differs.
            return new BlobRequestOptions
            {
                RetryPolicy = GetBlobRetryPolicy(10000, 3),
                MaximumExecutionTime = AzureConstants.ShortMaxExecutionTime
            };
        }

        /// <summary>
        /// This method returns the blob request options used for blob operations
        /// </summary>
        public static BlobRequestOptions GetBlobRequestOptionsWithLongExecutionTimeout()
        {
            return new BlobRequestOptions
            {
                RetryPolicy = GetBlobRetryPolicy(10000, 3),
                MaximumExecutionTime = AzureConstants.LongMaxExecutionTime
            };
        }

        /// <summary>
        /// This method returns the table requests options used for table operations
        /// </summary>
        public static TableRequestOptions GetTableRequestOptions()
        {
            // Table requests always use the long execution time.
            return new TableRequestOptions
            {
                RetryPolicy = GetRetryPolicy(10000, 3),
                MaximumExecutionTime = AzureConstants.LongMaxExecutionTime
            };
        }

        /// <summary>
        /// This method returns a retry policy with the desired configuratuion
        /// </summary>
        /// <param name="backoffMillis">The back-off interval in milliseconds.</param>
        /// <param name="maxRetries">The maximum number of retries.</param>
        public static Microsoft.Azure.Cosmos.Table.IRetryPolicy GetRetryPolicy(int backoffMillis, int maxRetries)
        {
            // The back-off grows between attempts. With 10000 ms and 3 retries, there are at most
            // 4 attempts in all.
            return new Microsoft.Azure.Cosmos.Table.ExponentialRetry(TimeSpan.FromMilliseconds(Convert.ToDouble(backoffMillis)), maxRetries);
        }

        /// <summary>
        /// This method returns a retry policy with the desired configuratuion
        /// </summary>
        /// <param name="backoffMillis">The back-off interval in milliseconds.</param>
        /// <param name="maxRetries">The maximum number of retries.</param>
        public static Microsoft.Azure.Storage.RetryPolicies.IRetryPolicy GetBlobRetryPolicy(int backoffMillis, int maxRetries)
        {
            // The blob SDK needs its own retry type, because the table policy type is not
            // interchangeable with it.
            return new Microsoft.Azure.Storage.RetryPolicies.ExponentialRetry(TimeSpan.FromMilliseconds(Convert.ToDouble(backoffMillis)), maxRetries);
        }
    }
}
