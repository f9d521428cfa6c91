using Lannoto.Store.Contracts.Locations;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    /// <summary>
    /// Checks that a backup location's storage account can be reached by creating a fixed test
    /// container.
    /// </summary>
    public static class AzureStorageTestProvider
    {
        public static bool TestConnection(AzureBackupLocation backupLocation)
        {
            var cloudStorageAccount = CloudStorageAccount.Parse(backupLocation.ConnectionString);
            var blobClient = cloudStorageAccount.CreateCloudBlobClient();
            var channel = blobClient.GetContainerReference("lannoto-connection-testing");
            // The call throws when the account cannot be reached; a container that already exists
            // still means the account was reached.
            channel.CreateIfNotExistsAsync().Wait();
            return true;
        }
    }
}
