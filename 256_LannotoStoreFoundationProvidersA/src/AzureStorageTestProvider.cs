/*
 * Checks that an Azure storage connection string works by opening a blob client and asking it to
 * create a fixed test container.
 */
using Lannoto.Store.Contracts.Locations;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    public static class AzureStorageTestProvider
    {
        public static bool TestConnection(AzureBackupLocation backupLocation)
        {
            var cloudStorageAccount = CloudStorageAccount.Parse(backupLocation.ConnectionString);
            var blobClient = cloudStorageAccount.CreateCloudBlobClient();
            var channel = blobClient.GetContainerReference("lannoto-connection-testing");
            // Blocks on the async call, so a bad connection string or failed request surfaces here
            // as an exception; a true result means this call created the container, false means it
            // already existed.
            return channel.CreateIfNotExistsAsync().Result; 
        }
    }
}
