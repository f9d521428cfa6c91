/*
 * Validates and holds the inputs of a secondary restore, and renders them as diagnostic
 * properties. The base descriptor receives the job, token, start time, entity, the version
 * timestamp to restore, false and null. Only the restore location and the realm id are checked.
 * The encryption key, names, host, temp folder and protocol version are stored as given and may be
 * null. RenderTo writes the key's check value rather than the key itself. With a null key, KCV is
 * rendered as null.
 */
#region

using System;
using System.Collections.Generic;
using Lannoto.Common.Backup;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Progress;

#endregion

namespace Lannoto.Store.Operation.Contracts.Restore
{
    public class SecondaryRestoreOpDescriptor : RestoreOperationDescriptor
    {
        public BackupLocation RestoreLocation { get; }

        public EncryptionKey EncryptionKey { get; }

        public Guid RealmId { get; }

        public string RestoreAsName { get; }

        public string RestoreToHost { get; }

        public string TempFolder { get; }

        public ProductProtocolVersion ProductProtocolVersion { get; }

        public VerificationChecksumMode VerificationChecksumMode { get; }

        public SecondaryRestoreOpDescriptor(Guid jobId,
                                            string serviceAuthToken,
                                            DateTime operationStartTimeUtc,
                                            EntityIdentifier entity,
                                            DateTime versionToRestore,
                                            BackupLocation restoreLocation,
                                            EncryptionKey encryptionKey,
                                            ProductProtocolVersion productProtocolVersion,
                                            string tempFolder,
                                            Guid realmId,
                                            string restoreToHost,
                                            string restoreAsName,
                                            VerificationChecksumMode verificationChecksumMode) : base(
                                                                                                      jobId,
                                                                                                      serviceAuthToken,
                                                                                                      operationStartTimeUtc,
                                                                                                      entity,
                                                                                                      versionToRestore,
                                                                                                      false,
                                                                                                      null)
        {
            // Checked before the realm id, so a call missing both fails on the restore location
            // first.
            RestoreLocation = restoreLocation ?? throw new ArgumentNullException(nameof(restoreLocation));
            // An empty Guid is rejected with ArgumentNullException naming realmId.
            if (realmId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(realmId));
            }
            RealmId = realmId;
            // No null check, unlike the backup descriptor, so a restore may carry no key.
            EncryptionKey = encryptionKey;
            RestoreAsName = restoreAsName;
            RestoreToHost = restoreToHost;
            TempFolder = tempFolder;
            ProductProtocolVersion = productProtocolVersion;
            VerificationChecksumMode = verificationChecksumMode;
        }

        /// <summary>
        /// Adds keys after base.RenderTo. They must not repeat any base key, since a standard
        /// Dictionary throws on a duplicate Add.
        /// </summary>
        public override void RenderTo(System.Collections.Generic.IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props.Add("RestoreLocation", RestoreLocation);
            props.Add("KCV", EncryptionKey?.GenerateKeyCheckValue());
            props.Add("TempFolder", TempFolder);
            props.Add("RealmId", RealmId);
            props.Add("RestoreAsName", RestoreAsName);
            props.Add("RestoreToHost", RestoreToHost);
            props.Add("ProductProtocolVersion", ProductProtocolVersion);
            props.Add("VerificationChecksumMode", VerificationChecksumMode);
        }
    }
}
