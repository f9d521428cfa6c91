/*
 * Maps a realm selector to a realm id on the Azure account, creating the realm's storage when
 * allowed. SelectRealm makes sure the realm container exists and gets or creates the id through
 * RealmMapContainer. It then validates or creates the realm's files and entity map tables. Last,
 * it prepares the data container, whose metadata must show version 2 before the realm files are
 * uploaded. Any failure is wrapped in one exception that carries the selector, the create flag and
 * the deadline as data.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Lannoto.Store.Foundation.Providers.Azure.Session;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    public class AzureRealmSelectionProvider : IRealmSelectionProvider
    {
        private readonly AzureBackupLocation backupLocation;
        private readonly AzureCommon azureCommon;

        private BlobRequestOptions blobRequestOptionsWithRetryTimeoutAndSuppressConflict;
        private TableRequestOptions tableRequestOptionsWithRetryTimeoutAndSuppressConflict;

        /// <summary>
        /// Secondary targets are rejected here at construction. Both option sets are built once
        /// with CancellationToken.None, so requests made with them cannot be cancelled through a
        /// token.
        /// </summary>
        public AzureRealmSelectionProvider(AzureBackupLocation backupLocation, BackupTargetTypes backupTargetType, AzureCommon azureCommon)
        {
            this.backupLocation = backupLocation;
            this.azureCommon = azureCommon;

            if (backupTargetType.IsSecondaryBackup())
            {
                throw new InvalidOperationException("Azure backup to secondary is not supported yet.");
            }

            blobRequestOptionsWithRetryTimeoutAndSuppressConflict = azureCommon.GetBlobRequestOptionsWithRetryTimeoutAndSuppressConflict(CancellationToken.None);
            tableRequestOptionsWithRetryTimeoutAndSuppressConflict = azureCommon.GetTableRequestOptionsWithRetryTimeoutAndSuppressConflict(CancellationToken.None);
        }

        public Guid SelectRealm(RealmSelector realmSelector, bool canCreateRealm, Deadline deadline)
        {
            // Built before the try block so the catch block can attach the call's inputs to the
            // wrapping exception.
            var parameters = new Dictionary<string, string>()
            {
                { "realmSelector", realmSelector.ToString() },
                { "canCreateRealm", canCreateRealm.ToString() },
                { "deadline", deadline.ToString() }
            };

            try
            {
                var storeSession = new AzureStorageSession(backupLocation, azureCommon);

                var realmContainer = storeSession.RealmContainer;
                // Without the realm container no lookup is possible; when creation is not allowed,
                // this throws instead of returning an empty result.
                if (!realmContainer.Exists())
                {
                    if (!canCreateRealm)
                    {
                        throw new Exception("Realm Container doesn't exist and cannot create.");
                    }

                    realmContainer.CreateIfNotExists(blobRequestOptionsWithRetryTimeoutAndSuppressConflict, null);
                    realmContainer.FetchAttributes();
                }

                // Returns the id stored for this selector, or a newly assigned one; the data
                // container, files table and entity map table are all named from it.
                Guid realmId = RealmMapContainer.FetchOrCreateRealm(realmContainer, realmSelector, azureCommon, CancellationToken.None);
                string dataName = BlobContainerNameProvider.GetDataContainerName(realmId);
                var dataContainer = storeSession.BlobClient.GetContainerReference(dataName);

                CloudTable cloudTable = storeSession.GetFilesTableReference(realmId);
                // SetVersion(2) runs only when ValidateCreate returns true, so a table for which
                // it returns false keeps the version it already has.
                if (AzureCommon.ValidateCreate(cloudTable, canCreateRealm, tableRequestOptionsWithRetryTimeoutAndSuppressConflict))
                {
                    FilesTable.SetVersion(cloudTable, 2);
                }

                CloudTable entityMapTable = storeSession.GetEntityMapTableReference(realmId);
                AzureCommon.ValidateCreate(entityMapTable, canCreateRealm, tableRequestOptionsWithRetryTimeoutAndSuppressConflict);

                // Selectors whose string form is longer than 8000 characters are rejected before
                // the data container is looked at.
                if (realmSelector.ToString().Length > 8000)
                {
                    throw new Exception("Realm Id too long.");
                }

                // For a new container the metadata is set on the reference before
                // CreateIfNotExists, so it is sent with the create request.
                if (!dataContainer.Exists())
                {
                    if (!canCreateRealm)
                    {
                        throw new Exception("Data Container doesn't exist and cannot create.");
                    }

                    BlobContainerUtilities.SetupDataMetadata(dataContainer, realmId, realmSelector);
                    dataContainer.CreateIfNotExists(blobRequestOptionsWithRetryTimeoutAndSuppressConflict, null);
                    dataContainer.FetchAttributes();
                }
                else
                {
                    // For an existing container, the RealmId in its metadata overrides the id from
                    // the realm map, and the metadata is rewritten with that id and the current
                    // selector.
                    if (!dataContainer.Metadata.ContainsKey("RealmId"))
                    {
                        throw new Exception("Data container exists but doesn't have RealmId Metadata set + " + dataName);
                    }

                    realmId = new Guid(dataContainer.Metadata["RealmId"]);
                    BlobContainerUtilities.SetupDataMetadata(dataContainer, realmId, realmSelector);
                    dataContainer.SetMetadata(null, null, null);
                }

                var versionCheck = dataContainer.Metadata;
                // Version must be exactly 2. An empty dictionary, a missing key or any other
                // number throws, and a non-numeric value makes Convert.ToInt32 throw, which the
                // catch block wraps as well.
                if (versionCheck.Count == 0 || !versionCheck.ContainsKey("Version") || Convert.ToInt32(versionCheck["Version"]) != 2)
                {
                    throw new Exception("Invalid container version.");
                }

                // Reached only after the container has passed the version check.
                BlobContainerUtilities.UploadRealmFiles(dataContainer, realmId, realmSelector, azureCommon, CancellationToken.None);

                return realmId;
            }
            catch (Exception ex)
            {
               // The original exception becomes InnerException, so callers always receive the same
               // message with the cause kept.
               var combined = new Exception("Exception at Realm Selection.", ex);
               ExceptionUtilities.PopulateExceptionData(combined, parameters);
               throw combined;
            }
        }
    }
}
