/*
 * Builds an Azure realm session from SAS token URIs held by a backup location. The constructor
 * looks up tokens for the root data container, the entity map table and the files table, wraps
 * each in a storage client object, and initialises it through AzureCommon. The info container
 * token is looked up later, per entity, when GetEntitySession builds an AzureEntitySession. An
 * extension method passes such an entity session to FilesTableKeyProvider to get the entity's
 * files-table identifier.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Providers.Session;
using System;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Storage.Blob;
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using System.Threading;

namespace Lannoto.Store.Foundation.Providers.Azure.Session
{
    public class AzureSasRealmSession : IAzureRealmSession
    {
        /// <summary>
        /// Kept so GetEntitySession can read the info container token after construction.
        /// </summary>
        private readonly AzureSasBackupLocation backupLocation;
        private readonly AzureCommon azureCommon;

        public Guid RealmId { get; }

        public CloudBlobContainer DataContainer { get; }

        public CloudTable FilesTable { get; }

        public CloudTable EntityMapTable { get; }

        public AzureSasRealmSession(AzureSasBackupLocation azureBackupLocation, Guid realmId, AzureCommon azureCommon)
        {
            this.RealmId = realmId;
            this.azureCommon = azureCommon;
            this.backupLocation = azureBackupLocation;

            // Tokens are checked in this order: data container, entity map table, files table. The
            // first missing one throws ArgumentException and construction stops there.
            if (!azureBackupLocation.SasTokens.TryGetValue(RealmResource.RootDataContainer, out string dataContainerToken))
            {
                throw new ArgumentException("The token for the data container was not found in azureBackupLocation");
            }

            // The token string is used as the whole URI, so it must be an absolute address that
            // carries its SAS query.
            this.DataContainer = new CloudBlobContainer(new Uri(dataContainerToken));
            azureCommon.InitServiceClient(this.DataContainer, null);

            if (!azureBackupLocation.SasTokens.TryGetValue(RealmResource.EntityMapTable, out string entityMapTableToken))
            {
                throw new ArgumentException("The token for the entity map table was not found in azureBackupLocation");
            }

            this.EntityMapTable = new CloudTable(new Uri(entityMapTableToken));
            azureCommon.InitServiceClient(this.EntityMapTable, null);

            if (!azureBackupLocation.SasTokens.TryGetValue(RealmResource.FilesTable, out string filesTableToken))
            {
                throw new ArgumentException("The token for the files table was not found in azureBackupLocation");
            }

            this.FilesTable = new CloudTable(new Uri(filesTableToken));
            azureCommon.InitServiceClient(this.FilesTable, null);

            Tracer.Info($"Created realm session for {realmId} with given tokens", this);
        }

        public AzureEntitySession GetEntitySession(EntityIdentifier entity, CancellationToken cancellationToken)
        {
            // This token is read on each call rather than in the constructor, so a location
            // without it still yields a realm session and fails only here.
            if (!this.backupLocation.SasTokens.TryGetValue(RealmResource.InfoContainer, out var infoContainerToken))
            {
                throw new ArgumentException($"The token for the info container was not found in backupLocation", $" for entity {entity}");
            }

            return new AzureEntitySession(entity, infoContainerToken, this.azureCommon, cancellationToken);
        }
    }

    public static class IAzureRealmSessionExtensions
    {
        /// <summary>
        /// Each call builds a fresh entity session just to derive the key.
        /// </summary>
        public static string GetFileTableEntitySpecificIdentifier(this IAzureRealmSession realmSession, EntityIdentifier entity, CancellationToken cancellationToken)
        {
            return FilesTableKeyProvider.GetEntitySpecificIdentifier(realmSession.GetEntitySession(entity, cancellationToken));
        }
    }
}
