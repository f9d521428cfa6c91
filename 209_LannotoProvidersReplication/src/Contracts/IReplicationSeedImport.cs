/*
 * Declares a disposable contract for a seed import that works against an IReplicationTarget and
 * exposes a Guid SessionId and an Abort method beside the import call. The import arguments repeat
 * those of the target's StartSession and AddVersion, and add a store restore session, the source
 * location, a decryption key and an uncompressed mapping file path.
 */
using System;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Replication.Contracts
{
    public interface IReplicationSeedImport : IDisposable
    {
        /// <summary>
        /// The replication location and the source backup location are passed as two separate
        /// BackupLocation values.
        /// </summary>
        void PerformSeedImport(IOffsiteServerProviderFactory factory, IReplicationControllerOptions replicationControllerOptions,
            IReplicationTarget replicationTarget, string customerId, string customerAccountName, string customerDisplayName,
            BackupLocation replicationLocationDetails, BackupLocation sourceBackupLocationDetails, IStoreRestoreSession storeRestoreSession,
            StartReplicationSessionDetails sessionDetails, ReplicationFileDescriptor[] descriptors,
            DateTime versionTime, bool isMilestone, bool isApplicationConsistent, string restoreOsExtraDetails,
            EncryptionKey decryptionKey, string uncompressedMappingFilePath, string configurationVersion, string aosCopyCustomerId);

        Guid SessionId { get; }
        void Abort();
    }
}
