/*
 * Builds a realm session descriptor for maintenance. The session type is fixed to Maintenance and
 * disconnected operation to false, and a data-verification flag is added.
 */
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts.Locations;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    public class MaintenanceSessionOperationDescriptor : RealmSessionOperationDescriptor
    {
        public readonly bool ExecuteDataVerification;

        /// <summary>
        /// Because SessionType is always Maintenance, OperationDescriptor assigns a fresh random
        /// OperationId instead of reusing jobId. Two descriptors for the same job therefore get
        /// different operation ids.
        /// </summary>
        public MaintenanceSessionOperationDescriptor(Guid jobId,
            string serviceAuthToken,
            DateTime operationStartTimeUtc,
            BackupLocation location,
            Guid realmId,
            EntityIdentifier.EntityTypes entityType,
            string rootFolderName,
            EncryptionKey encryptionKey,
            bool allowSignatureVerificationBypass,
            bool executeDataVerification,
            string storeServiceIpOverride = null)
            : base(
                jobId,
                serviceAuthToken,
                operationStartTimeUtc,
                SessionType.Maintenance,
                location,
                realmId,
                entityType,
                rootFolderName,
                encryptionKey,
                allowSignatureVerificationBypass,
                false,
                storeServiceIpOverride)
        {
            ExecuteDataVerification = executeDataVerification;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Written through the indexer after the base properties, so it replaces any earlier
            // key of the same name.
            props["ExecuteDataVerification"] = ExecuteDataVerification;
        }
    }
}
