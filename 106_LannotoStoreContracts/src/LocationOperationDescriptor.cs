/*
 * Extends the operation descriptor with a backup location, root folder name, encryption key and a
 * signature-bypass flag, and adds them to the rendered properties.
 */
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts.Locations;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    public class LocationOperationDescriptor : OperationDescriptor
    {
        public readonly BackupLocation Location;
        public readonly string RootFolderName;
        public readonly EncryptionKey EncryptionKey;
        public readonly bool AllowSignatureVerificationBypass;

        public LocationOperationDescriptor(
            Guid jobId,
            string serviceAuthToken,
            DateTime operationStartTimeUtc,
            SessionType sessionType,
            BackupLocation location,
            string rootFolderName,
            EncryptionKey encryptionKey,
            bool allowSignatureVerificationBypass,
            bool disconnectedOperation = false,
            string storeServiceIpOverride = null)
            : base(jobId, serviceAuthToken, operationStartTimeUtc, sessionType, disconnectedOperation, storeServiceIpOverride)
        {
            Location = location;
            RootFolderName = rootFolderName;
            EncryptionKey = encryptionKey;
            AllowSignatureVerificationBypass = allowSignatureVerificationBypass;
        }

        /// <summary>
        /// Base properties are added first with Add, then the location and this class's values go
        /// through the indexer. Location is used without a null check, so it must be set.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            Location.RenderTo(props);
            props["RootFolderName"] = RootFolderName;
            props["AllowSignatureVerificationBypass"] = AllowSignatureVerificationBypass;

            // Renders only a key check value, never key bytes, and only when both the key object
            // and its Key are non-null.
            if (EncryptionKey != null && EncryptionKey.Key != null)
            {
                props["EncryptionKeyKCV"] = EncryptionKey.GenerateKeyCheckValue();
            }
        }
    }
}
