/*
 * Validates and holds the inputs of a secondary backup operation, then exposes them as diagnostic
 * properties. The constructor passes a fixed session type of InsiderProtection, false and null to
 * the base descriptor. It rejects a blank temp folder, an empty source realm, and a null entity,
 * custom file entry, source location, target key or protocol version. It allows corruption detail
 * only when a reset is both required and granted. As its last step it writes the target key's
 * check value onto the supplied custom file entry. RenderTo appends these values after whatever
 * the base descriptor renders.
 */
#region

using System;
using System.Collections.Generic;
using Lannoto.Common.Backup;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;

#endregion

namespace Lannoto.Store.Operation.Contracts.Backup
{
    public class SecondaryBackupOpDescriptor : OperationDescriptor
    {
        public BackupLocation SourceBackupLocation { get; }

        public Guid SourceRealmId { get; }

        public bool IsSourceEncrypted { get; }

        public EncryptionKey TargetEncryptionKey { get; }

        public BackupLocation TargetBackupLocation { get; }

        public ResetCorruptionDetail ResetCorruptionDetail { get; }

        public bool ResetRequired { get; }

        public bool ResetPermissionGranted { get; }

        public bool BackupTaken { get; }

        public string TempFolder { get; }

        public bool? DedupEnabled { get; }

        public EntityIdentifier Entity { get; }

        public ICustomFileEntry CustomFileEntry { get; }

        public ProductProtocolVersion ProductProtocolVersion { get; }

        /// <summary>
        /// Checks run in order, so the first missing value decides which exception is thrown.
        /// TargetBackupLocation, DedupEnabled and ResetCorruptionDetail are stored without a null
        /// check and may be null.
        /// </summary>
        public SecondaryBackupOpDescriptor(Guid jobId,
                                           string serviceAuthToken,
                                           DateTime operationStartTimeUtc,
                                           EntityIdentifier entity,
                                           ICustomFileEntry customFileEntry,
                                           bool isSourceEncrypted,
                                           EncryptionKey targetEncryption,
                                           BackupLocation backupLocation,
                                           string tempFolder,
                                           bool? dedupEnabled,
                                           Guid sourceRealm,
                                           BackupLocation sourceBackupLocation,
                                           ProductProtocolVersion productProtocolVersion,
                                           ResetCorruptionDetail resetCorruptionDetail,
                                           bool resetPermissionGranted,
                                           bool backupTaken,
                                           bool resetRequired) : base(
                                                                      jobId,
                                                                      serviceAuthToken,
                                                                      operationStartTimeUtc,
                                                                      SessionType.InsiderProtection,
                                                                      false,
                                                                      null
                                                                     )
        {
            if (string.IsNullOrWhiteSpace(tempFolder))
            {
                throw new ArgumentNullException("A temporary folder must be supplied.");
            }
            // Guid.Empty counts as missing, just as null does for the reference arguments.
            if (sourceRealm == Guid.Empty)
            {
                throw new ArgumentNullException("Source Realm Identifier must be supplied.");
            }
            SourceRealmId = sourceRealm;
            Entity = entity ?? throw new ArgumentNullException("The entity must be supplied");
            CustomFileEntry = customFileEntry ?? throw new ArgumentNullException("The custom file entry must be supplied");
            SourceBackupLocation = sourceBackupLocation ?? throw new ArgumentNullException("Source backup location must be supplied.");
            IsSourceEncrypted = isSourceEncrypted;
            // Stores the target key non-null, which the ECHash step at the end of the constructor
            // depends on.
            TargetEncryptionKey = targetEncryption ?? throw new ArgumentNullException("Target must be encrypted.");
            TargetBackupLocation = backupLocation;
            TempFolder = tempFolder;
            DedupEnabled = dedupEnabled;
            ProductProtocolVersion = productProtocolVersion ?? throw new ArgumentNullException(nameof(productProtocolVersion));
            // Corruption detail needs both flags to be true. For example, granted = true, required
            // = false and a non-null detail passes this check but fails the next one. A null
            // detail passes with any combination of flags.
            if (!resetPermissionGranted && resetCorruptionDetail != null)
                throw new ArgumentException("Reset granted is false, but reset corruption detail was supplied");
            if (!resetRequired && resetCorruptionDetail != null)
                throw new ArgumentException("Reset required is false, but reset corruption detail was supplied");            
            ResetCorruptionDetail = resetCorruptionDetail;
            ResetPermissionGranted = resetPermissionGranted;
            ResetRequired = resetRequired;
            BackupTaken = backupTaken;
            // The key check value is written into the caller's entry object, so the caller sees
            // the change. It runs after every check has passed, so a rejected descriptor leaves
            // the entry untouched.
            CustomFileEntry.ECHash = TargetEncryptionKey.GenerateKeyCheckValue().ToString();
        }

        /// <summary>
        /// Adds keys after base.RenderTo. A standard Dictionary throws on Add when a key already
        /// exists, so these names must stay distinct from the base ones and from each other.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props.Add("Entity", Entity);
            props.Add("VersionTimestamp", CustomFileEntry?.VersionTimestamp);
            // This is the string form of the check value that the constructor stored on the entry.
            // TargetKcv below adds a freshly generated value in its own unconverted form.
            props.Add("KeyCheckValue", CustomFileEntry?.ECHash);
            props.Add("IsSourceEncrypted", IsSourceEncrypted);
            props.Add("TargetKcv", TargetEncryptionKey?.GenerateKeyCheckValue());
            props.Add("TargetBackupLocation", TargetBackupLocation);
            props.Add("TempFolder", TempFolder);
            props.Add("SourceBackupLocation", SourceBackupLocation);
            props.Add("SourceRealmId", SourceRealmId);
            props.Add("ResetCorruptionDetail", ResetCorruptionDetail);
            props.Add("BackupTaken", BackupTaken);
            props.Add("ResetPermissionGranted", ResetPermissionGranted);
            props.Add("ResetRequired", ResetRequired);
            props.Add("ProductProtocolVersion", ProductProtocolVersion);
        }
    }
}
