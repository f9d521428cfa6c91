/*
 * Adds a realm Guid and entity type to a location operation descriptor. Every other argument goes
 * straight to the base constructor in the same order, including the optional disconnected flag and
 * store service IP override.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    public class RealmSessionOperationDescriptor : LocationOperationDescriptor
    {
        public readonly Guid RealmId;

        public readonly EntityIdentifier.EntityTypes EntityType;

        public RealmSessionOperationDescriptor(
            Guid jobId,
            string serviceAuthToken,
            DateTime operationStartTimeUtc,
            SessionType sessionType,
            Lannoto.Store.Contracts.Locations.BackupLocation location,
            Guid realmId,
            EntityIdentifier.EntityTypes entityType,
            string rootFolderName,
            Common.Encryption.EncryptionKey encryptionKey,
            bool allowSignatureVerificationBypass,
            bool disconnectedOperation = false,
			string storeServiceIpOverride = null)
            : base(jobId, serviceAuthToken, operationStartTimeUtc, sessionType, location, rootFolderName, encryptionKey, allowSignatureVerificationBypass, disconnectedOperation, storeServiceIpOverride)
        {
            this.RealmId = realmId;
            this.EntityType = entityType;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            // Base properties are written first; the indexer then sets RealmId and EntityType,
            // overwriting rather than throwing if the base already added a key of the same name.
            base.RenderTo(props);
            props[nameof(this.RealmId)] = this.RealmId;
            props[nameof(this.EntityType)] = this.EntityType;
        }
    }
}
