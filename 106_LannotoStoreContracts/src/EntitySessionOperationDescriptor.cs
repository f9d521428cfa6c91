/*
 * Adds the entity to a realm session descriptor, passing the entity's own EntityType to the base
 * so the two always agree.
 */
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts.Locations;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Contains data for a session that will work upon a specific entity.
    /// </summary>
    public class EntitySessionOperationDescriptor : RealmSessionOperationDescriptor
    {
        public readonly EntityIdentifier Entity;

        /// <summary>
        /// entity is dereferenced in the base-constructor call, so a null entity throws
        /// NullReferenceException before any field is set.
        /// </summary>
        public EntitySessionOperationDescriptor(Guid jobId,
            string serviceAuthToken,
            DateTime operationStartTimeUtc,
            BackupLocation location,
            Guid realmId,
            EntityIdentifier entity,
            string rootFolderName,
            SessionType sessionType,
            EncryptionKey encryptionKey,
            bool allowSignatureVerificationBypass,
            bool disconnectedOperation = false,
            string storeServiceIpOverride = null)
            : base(jobId, serviceAuthToken, operationStartTimeUtc, sessionType, location, realmId, entity.EntityType,
                rootFolderName, encryptionKey, allowSignatureVerificationBypass, disconnectedOperation, storeServiceIpOverride)
        {
            Entity = entity;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Entity properties are written after the base ones through the indexer, so any
            // same-named key written earlier is replaced.
            Entity.RenderTo(props);
        }
    }
}
