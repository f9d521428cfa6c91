/*
 * Stores and retrieves origin files and lists realms on one Azure storage account. Origin files
 * are block blobs in containers whose names combine a product prefix and a GUID. Realms are found
 * by listing the containers whose names start with "data-" and reading their metadata. Most public
 * methods build their own blob or table client from the backup location's connection string and
 * apply one of four option sets cached in fields. Those sets are built around the current
 * cancellation token, so SetCancellationToken has to rebuild them, and until it is called they use
 * CancellationToken.None. Saving and loading go through AzureStore with the shared retry manager.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Providers.Azure.Config;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Lannoto.Store.Foundation.Providers.Azure.Session;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    public class AzureOriginLocationOperation : IOriginLocationProvider
    {
        private readonly AzureBackupLocation backupLocation;
        private readonly AzureCommon azureCommon;
        /// <summary>
        /// Built once per instance with the file-operation retry deadline from the Azure
        /// configuration, then shared by every save and load.
        /// </summary>
        private readonly RetryManager retryManager;

        private readonly IConfigurationProvider groundConfig;
        private readonly IAzureConfigurationProvider azureConfig;

        /// <summary>
        /// Starts as CancellationToken.None and changes only through SetCancellationToken; each
        /// cached option set holds whatever token was current when it was built.
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>
        /// Cached option sets from AzureCommon, reused across calls instead of being rebuilt for
        /// each request.
        /// </summary>
        private Microsoft.Azure.Storage.Blob.BlobRequestOptions blobRequestOptionsForConnectionTest;
        private Microsoft.Azure.Storage.Blob.BlobRequestOptions blobRequestOptionsWithShortExecutionTimeout;
        private TableRequestOptions tableRequestOptionsForConnectionTest;
        private TableRequestOptions tableRequestOptionsWithLongExecutionTimeout;

        public AzureOriginLocationOperation(AzureBackupLocation backupLocation, AzureCommon azureCommon, IConfigurationProvider config, IAzureConfigurationProvider azureConfig)
        {
            groundConfig = config;
            this.backupLocation = backupLocation;
            this.azureCommon = azureCommon;
            this.azureConfig = azureConfig;

            cancellationToken = CancellationToken.None;

            this.retryManager = new RetryManager(azureConfig, azureConfig.FileOperationRetryDeadline);

            // Must run after cancellationToken is assigned, because every option set is built
            // around it.
            InitializeRequestOptions();
        }

        /// <summary>
        /// Called by the constructor and again by SetCancellationToken, so a new token reaches
        /// every later request that uses the cached sets.
        /// </summary>
        private void InitializeRequestOptions()
        {
            blobRequestOptionsForConnectionTest = azureCommon.GetBlobRequestOptionsForConnectionTest(cancellationToken);
            blobRequestOptionsWithShortExecutionTimeout = azureCommon.GetBlobRequestOptionsWithShortExecutionTimeout(cancellationToken);
            tableRequestOptionsForConnectionTest = azureCommon.GetTableRequestOptionsForConnectionTest(cancellationToken);
            tableRequestOptionsWithLongExecutionTimeout = azureCommon.GetTableRequestOptionsWithLongExecutionTimeout(cancellationToken);
        }

        /// <summary>
        /// Lazy because of yield return: no storage call happens until the caller starts iterating.
        /// Each data container yields one tuple tagged PrimaryTarget, whatever backupTarget is, and
        /// paging ends when the service returns a null continuation token.
        /// </summary>
        public IEnumerable<Tuple<BackupTargetLocationTypes, RealmDetails>> GetRealmsDetails(BackupTargetLocationTypes backupTarget)
        {
            Tracer.Info("Retrieving available realms ", this, "GetRealmsDetails");
            var storeSession = new AzureStorageSession(backupLocation, azureCommon);

            Tracer.Info("Fetching containers", this, "GetRealmsDetails");

            Microsoft.Azure.Storage.Blob.BlobContinuationToken continuationToken = null;
            do
            {
                // One service call per segment, limited to names starting with "data-"; the
                // previous segment's continuation token resumes the listing.
                var containerResult = storeSession.BlobClient.ListContainersSegmented("data-", continuationToken);

                Tracer.Info($"{containerResult.Results.Count()} data containers found in segment", this, "GetRealmsDetails");

                foreach (var container in containerResult.Results)
                {
                    Tracer.Info("Processing data container: " + container.Name, this, "GetRealmsDetails");
                    // This listing overload does not request metadata, so FetchAttributes loads
                    // the metadata read below, at the cost of one extra request per container.
                    container.FetchAttributes();
                    Tracer.Info("Data Attributes retrieved", this, "GetRealmsDetails");

                    // DedupServiceId, KeyCheckValue, Compression and EncryptionAlgo must be
                    // present and parsable, or the exception ends the whole enumeration; only
                    // EncodedPartition is optional and becomes null when absent.
                    var realmSelector = new RealmSelector
                    {
                        DedupServiceId = container.Metadata["DedupServiceId"],
                        EncodedPartition = container.Metadata.ContainsKey("EncodedPartition") ? container.Metadata["EncodedPartition"] : null,
                        KeyCheckValue = Convert.ToInt64(container.Metadata["KeyCheckValue"]),
                        Compression = (Common.Compression.CompressionAlgorithm)Enum.Parse(typeof(Common.Compression.CompressionAlgorithm), container.Metadata["Compression"]),
                        EncryptionAlgo = (Common.Encryption.EncryptionAlgorithm)Enum.Parse(typeof(Common.Encryption.EncryptionAlgorithm),
                                         container.Metadata["EncryptionAlgo"])
                    };

                    // The realm id is read from the container metadata, not from the container
                    // name.
                    var realmId = new Guid(container.Metadata["RealmId"]);

                    yield return new Tuple<BackupTargetLocationTypes, RealmDetails>(BackupTargetLocationTypes.PrimaryTarget, new RealmDetails(realmId, realmSelector));
                }

                continuationToken = containerResult.ContinuationToken;
            }
            while (continuationToken != null);
        }

        /// <summary>
        /// Checks that the account can be reached and written to by creating a probe blob container
        /// and a probe table if they are absent, both using the connection-test option sets.
        /// </summary>
        public void TestConnection()
        {
            // create
            Microsoft.Azure.Storage.Blob.CloudBlobClient bloblClient = Microsoft.Azure.Storage.CloudStorageAccount.Parse(backupLocation.AccountConnectionString).CreateCloudBlobClient();
            azureCommon.InitServiceClient(bloblClient, blobRequestOptionsForConnectionTest);
            Microsoft.Azure.Storage.Blob.CloudBlobContainer testBlobContainer = bloblClient.GetContainerReference("lannoto-connection-testing");

            CloudTableClient tableClient = Microsoft.Azure.Cosmos.Table.CloudStorageAccount.Parse(backupLocation.AccountConnectionString).CreateCloudTableClient();
            azureCommon.InitServiceClient(tableClient, tableRequestOptionsForConnectionTest);
            CloudTable testTable = tableClient.GetTableReference("altarotesting");

            // The container creation starts asynchronously so it overlaps the synchronous table
            // check; GetAwaiter().GetResult() then rethrows any blob-side failure as the original
            // exception, not an AggregateException.
            var createTask = testBlobContainer.CreateIfNotExistsAsync();

            AzureCommon.ValidateCreate(testTable, true);

            createTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes a realm's storage in order: files table, data container, the info container of
        /// each listed entity, then the entity map table. The entity map goes last because it is
        /// the only source of the entity list; deleting it first would leave those info containers
        /// unreachable.
        /// </summary>
        public void DeleteRealm(Guid realmID, BackupTargetLocationTypes backupTarget)
        {
            var storeSession = new AzureStorageSession(backupLocation, azureCommon);

            AzureRealmSession realmSession = storeSession.GetRealmSession(realmID);

            // Delete files table
            CloudTable filesTable = realmSession.FilesTable;
            filesTable.DeleteIfExists(tableRequestOptionsWithLongExecutionTimeout);

            // Delete data container
            Microsoft.Azure.Storage.Blob.CloudBlobContainer dataContainer = realmSession.DataContainer;
            dataContainer.DeleteIfExists(null, blobRequestOptionsWithShortExecutionTimeout);

            // Delete all entities and related metadata
            CloudTable entityMapTable = realmSession.EntityMapTable;

            // If the entity map table is already gone there is nothing to enumerate, so this whole
            // step is skipped.
            if (entityMapTable.Exists())
            {
                foreach (EntityIdentifier entityToRemove in EntityMapTable.GetAllEntitiesNotDeleted(entityMapTable))
                {
                    AzureEntitySession entitySession = realmSession.GetEntitySession(entityToRemove, cancellationToken);
                    entitySession.InfoContainer.DeleteIfExists(null, blobRequestOptionsWithShortExecutionTimeout); // this is the last thing we delete
                }

                // Delete rather than DeleteIfExists: the table was just confirmed to exist, so if
                // it is removed concurrently in between, this call throws.
                entityMapTable.Delete(tableRequestOptionsWithLongExecutionTimeout);
            }
        }

        /// <summary>
        /// Lowercases the whole prefix, e.g. product "Mail" gives "orig-mail".
        /// </summary>
        private string OriginContainerProductPrefix(string product)
        {
            return ("orig-" + product).ToLowerInvariant();
        }
        /// <summary>
        /// Prefix, a dash, then the GUID in "n" format: 32 lowercase hex digits with no hyphens, so
        /// the name stays all lowercase as container names require. Because the GUID part has no
        /// dash, EnumerateOriginFiles can split the name at its last '-'.
        /// </summary>
        private string OriginContainerName(string product, Guid customerId)
        {
            return string.Format("{0}-{1:n}", OriginContainerProductPrefix(product), customerId);
        }

        /// <summary>
        /// Uploads data as blob Key2 in the container for Product and Key1. The option set here is
        /// built from this method's own cancellationToken parameter, which shadows the field,
        /// unlike the cached sets other methods use.
        /// </summary>
        public void PutOriginFile(OriginFileKey key, Stream data, string tempFolder, bool compress, BackupTargetLocationTypes backupTarget, CancellationToken cancellationToken)
        {
            Microsoft.Azure.Storage.Blob.CloudBlobClient blobClient = Microsoft.Azure.Storage.CloudStorageAccount.Parse(backupLocation.AccountConnectionString).CreateCloudBlobClient();
            var options = azureCommon.GetBlobRequestOptionsWithRetryTimeoutAndSuppressConflict(cancellationToken);
            azureCommon.InitServiceClient(blobClient, options);

            var containerAddress = OriginContainerName(key.Product, key.Key1);
            var container = blobClient.GetContainerReference(containerAddress);
            container.CreateIfNotExists(); //blob contianter always exists for origin files
            var blockBlob = container.GetBlockBlobReference(key.Key2);

            // Read before the upload starts and handed to SaveFile along with the blob.
            bool exists = blockBlob.Exists();

            string overflowFolderPath = null;
            // Only compressed uploads get a staging path. The temp folder is created on demand,
            // and the per-call GUID keeps concurrent puts of the same key from sharing a file.
            if (compress)
            {
                var overflowFolder = new DirectoryInfo(tempFolder);
                if (!overflowFolder.Exists)
                {
                    overflowFolder.Create();
                }

                // E.g. "orig-mail-<32 hex>-report-<32 hex>" for Key2 "report", placed under
                // tempFolder.
                overflowFolderPath = Path.Combine(tempFolder, $"{containerAddress}-{key.Key2}-{Guid.NewGuid():N}");
            }

            // Passes the negation of compress, and a null staging path when compress is false; the
            // output value is discarded.
            AzureStore.SaveFile(groundConfig, azureConfig, azureCommon, retryManager, blockBlob, data, !compress, null, exists, overflowFolderPath, out _, cancellationToken);
        }

        /// <summary>
        /// Downloads blob Key2 into data without creating the container. The client uses the cached
        /// short-timeout options, so the cancellationToken parameter reaches only LoadFile. When
        /// decompress is set, a uniquely named temp file is opened and its stream goes to LoadFile.
        /// </summary>
        public void FetchOriginFile(OriginFileKey key, Stream data, string tempFolder, bool decompress, BackupTargetLocationTypes backupTarget, CancellationToken cancellationToken)
        {
            Microsoft.Azure.Storage.Blob.CloudBlobClient blobClient = Microsoft.Azure.Storage.CloudStorageAccount.Parse(backupLocation.AccountConnectionString).CreateCloudBlobClient();
            azureCommon.InitServiceClient(blobClient, blobRequestOptionsWithShortExecutionTimeout);

            var containerAddress = OriginContainerName(key.Product, key.Key1);
            var container = blobClient.GetContainerReference(containerAddress);

            var blockBlob = container.GetBlockBlobReference(key.Key2);

            string overflowFolderPath = null;
            FileInfo decompressedFileInfo = null;

            if (decompress)
            {
                var overflowFolder = new DirectoryInfo(tempFolder);
                if (!overflowFolder.Exists)
                {
                    overflowFolder.Create();
                }

                overflowFolderPath = Path.Combine(tempFolder, $"{containerAddress}-{key.Key2}-{Guid.NewGuid():N}");
                decompressedFileInfo = new FileInfo(overflowFolderPath);
            }

            byte[] originFileBlobChecksum = null;
            // A using statement accepts a null resource, so the non-decompressing path passes null
            // without a separate branch; the temp file is closed whether LoadFile returns or
            // throws.
            using (var fileStream = decompress ? decompressedFileInfo.Open(FileMode.Create, FileAccess.ReadWrite) : null)
            {
                // The lambda picks the blob's stored ContentMD5; originFileBlobChecksum starts
                // null and is passed by reference.
                AzureStore.LoadFile(groundConfig, azureConfig, azureCommon, retryManager, fileStream, data, blockBlob, null, ref originFileBlobChecksum, overflowFolderPath, b => b.Properties.ContentMD5, !decompress, cancellationToken);
            }
        }

        /// <summary>
        /// Returns DeleteIfExists's result: true when the blob was present and deleted, false when
        /// it was absent.
        /// </summary>
        public bool DeleteOriginFile(OriginFileKey key, BackupTargetLocationTypes backupTarget)
        {
            Microsoft.Azure.Storage.Blob.CloudBlobClient blobClient = Microsoft.Azure.Storage.CloudStorageAccount.Parse(backupLocation.AccountConnectionString).CreateCloudBlobClient();
            azureCommon.InitServiceClient(blobClient, blobRequestOptionsWithShortExecutionTimeout);

            var containerAddress = OriginContainerName(key.Product, key.Key1);
            var container = blobClient.GetContainerReference(containerAddress);
            var blockBlob = container.GetBlockBlobReference(key.Key2);

            return blockBlob.DeleteIfExists();
        }

        /// <summary>
        /// Every origin file for one product and key shares this container, so deleting the
        /// container removes the whole set at once; returns false if it did not exist.
        /// </summary>
        public bool DeleteOriginFileSet(string product, Guid key1, BackupTargetLocationTypes backupTarget)
        {
            Microsoft.Azure.Storage.Blob.CloudBlobClient blobClient = Microsoft.Azure.Storage.CloudStorageAccount.Parse(backupLocation.AccountConnectionString).CreateCloudBlobClient();
            azureCommon.InitServiceClient(blobClient, blobRequestOptionsWithShortExecutionTimeout);

            var containerAddress = OriginContainerName(product, key1);
            var container = blobClient.GetContainerReference(containerAddress);

            return container.DeleteIfExists();
        }

        /// <summary>
        /// Lazily pages through the blobs and yields one key per block blob. The default listing is
        /// hierarchical, so anything under a '/'-separated virtual directory comes back as a
        /// directory item and fails the type test. Product and key1 are copied into each key as
        /// given.
        /// </summary>
        private IEnumerable<OriginFileKey> EnumerateFilesInContainer(string product, Guid key1, Microsoft.Azure.Storage.Blob.CloudBlobContainer container)
        {
            Microsoft.Azure.Storage.Blob.BlobContinuationToken blobContinuationToken = null;
            do
            {
                var blobListPart = container.ListBlobsSegmented(blobContinuationToken);

                foreach (var item in blobListPart.Results)
                {
                    if (item is Microsoft.Azure.Storage.Blob.CloudBlockBlob blob)
                    {
                        yield return new OriginFileKey { Product = product, Key1 = key1, Key2 = blob.Name };
                    }
                }

                blobContinuationToken = blobListPart.ContinuationToken;
            }
            while (blobContinuationToken != null);
        }

        /// <summary>
        /// Walks every container for the product, recovers key1 from the GUID at the end of each
        /// name and yields that container's files. Containers whose suffix is not a GUID are
        /// ignored. Product goes into the keys exactly as passed, whereas the other overload
        /// lowercases it.
        /// </summary>
        public IEnumerable<OriginFileKey> EnumerateOriginFiles(string product, BackupTargetLocationTypes backupTarget)
        {
            var storeSession = new AzureStorageSession(backupLocation, azureCommon);

            Microsoft.Azure.Storage.Blob.BlobContinuationToken blobContinuationToken = null;
            // The trailing dash keeps product "mail" from matching containers of "mailx", since
            // "orig-mail-" is not a prefix of "orig-mailx-...".
            var containerNamePrefix = OriginContainerProductPrefix(product) + "-";
            do
            {
                var containerResult = storeSession.BlobClient.ListContainersSegmented(containerNamePrefix, blobContinuationToken);

                foreach (var container in containerResult.Results)
                {
                    // name should end with "-<guid>"
                    // where guid is in "N" format (see OriginContainerName function)
                    int idx = container.Name.LastIndexOf('-');
                    // E.g. "orig-my-app-" followed by 32 hex digits: only the text after the last
                    // dash is parsed, so dashes inside the product name do no harm.
                    if (idx >= 0 && Guid.TryParseExact(container.Name.Substring(idx + 1), "n", out Guid sequence))
                    {
                        foreach (var itemKey in EnumerateFilesInContainer(product, sequence, container))
                        {
                            yield return itemKey;
                        }
                    }
                }

                blobContinuationToken = containerResult.ContinuationToken;
            }
            while (blobContinuationToken != null);
        }

        /// <summary>
        /// Returns a lazy sequence, so no storage request is made until the caller iterates.
        /// </summary>
        public IEnumerable<OriginFileKey> EnumerateOriginFiles(string product, Guid key1, BackupTargetLocationTypes backupTarget)
        {
            Microsoft.Azure.Storage.Blob.CloudBlobClient blobClient = Microsoft.Azure.Storage.CloudStorageAccount.Parse(backupLocation.AccountConnectionString).CreateCloudBlobClient();
            azureCommon.InitServiceClient(blobClient, blobRequestOptionsWithShortExecutionTimeout);

            var containerAddress = OriginContainerName(product, key1);
            var container = blobClient.GetContainerReference(containerAddress);

            // container may not exist, EnumerateFilesInContainer will work equally well with non-existent container
            return EnumerateFilesInContainer(product.ToLowerInvariant(), key1, container);
        }

        /// <summary>
        /// Later requests that use the cached option sets pick up this token; PutOriginFile and
        /// FetchOriginFile use their own token parameter where they use it at all.
        /// </summary>
        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
            InitializeRequestOptions();
        }
    }
}
