/*
 * Chooses a history manager for a job by its entity type, and throws NotSupportedException for
 * types it does not handle. For a virtual machine it builds a VmHistoryManager around the source
 * history entry, the stored ecHash, the V7 backup path provider and a callback that passes store
 * queries on to the provider factory. A physical machine gets an EntityHistoryManager with a new
 * CustomFileEntryManagerFactory. The overload that takes the older job type always throws.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.Data;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Threading;

namespace Lannoto.Services.OffsiteServer.Library.Factories
{
    public class EntityHistoryManagerFactory : IEntityHistoryManagerFactory
    {
        private readonly IOffsiteServerProviderFactory providerFactory;
        /// <summary>
        /// Given once at construction and passed to every manager this factory creates.
        /// </summary>
        private readonly string ecHash;
        private readonly ILogProvider logger;

        public EntityHistoryManagerFactory(IOffsiteServerProviderFactory providerFactory, string ecHash, ILogProvider logger)
        {
            this.providerFactory = providerFactory;
            this.ecHash = ecHash;
            this.logger = logger;
        }

        public IEntityHistoryManager GetEntityHistoryManager(Job job, BackupHistory sourceBackupHistoryEntry)
        {
            switch (job.Entity.EntityType)
            {
                case EntityIdentifier.EntityTypes.VirtualMachine:
                    // Inside the lambda, the parameter ecHash hides the field, so the callback
                    // passes on the hash its caller supplies and not the factory's own.
                    return new VmHistoryManager(
                        job,
                        sourceBackupHistoryEntry,
                        ecHash,
                        providerFactory.BackupPathProviderV7,
                        (Lannoto.Store.Contracts.IStoreQueryOperation operation, EntityIdentifier entity, string ecHash, string backupLocationHash, CancellationToken cancellationToken) => 
                            providerFactory.GetIBackupHistoryManagerInstanceSbl(operation, entity, ecHash, backupLocationHash, cancellationToken)
                        );
                case EntityIdentifier.EntityTypes.PhysicalMachine:
                    // The source history entry is not passed here; only the virtual machine branch
                    // uses it.
                    return new EntityHistoryManager(job, ecHash, logger, new CustomFileEntryManagerFactory(providerFactory, logger));
                default:
                    throw new NotSupportedException(string.Format("{0}", job.Entity.EntityType));
            }
        }

        // The older deduplication-store retention providers (243) pass the Lannoto.Contracts job
        // and locate backup data by folder; as in 254's factory, only the store-backed managers are held.
        public IEntityHistoryManager GetEntityHistoryManager(Lannoto.Contracts.Data.Jobs.Job job, BackupHistory sourceBackupHistoryEntry)
        {
            throw new NotSupportedException();
        }
    }
}
