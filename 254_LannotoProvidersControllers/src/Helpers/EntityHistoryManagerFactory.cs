using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.Data;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Providers.Controllers.Helpers
{
    /// <summary>
    /// Holds the provider factory and ecHash given at construction.
    /// </summary>
    public class EntityHistoryManagerFactory : IEntityHistoryManagerFactory
    {
        private readonly IProviderFactory providerFactory;
        private readonly string ecHash;

        public EntityHistoryManagerFactory(IProviderFactory providerFactory, string ecHash)
        {
            this.providerFactory = providerFactory;
            this.ecHash = ecHash;
        }

        /// <summary>
        /// A store-backed history manager for the job's entity, with the backup data located
        /// through the store query operation given to PrepareBackupData.
        /// </summary>
        public IEntityHistoryManager GetEntityHistoryManager(Job job, BackupHistory sourceBackupHistoryEntry)
        {
            return new VmHistoryManager(
                job,
                sourceBackupHistoryEntry,
                ecHash,
                providerFactory.BackupPathProviderV7,
                providerFactory.GetIBackupHistoryManagerInstanceSbl);
        }

        // The older deduplication-store retention providers (243) pass the Lannoto.Contracts job
        // and locate backup data by folder; this factory holds only the store-backed manager.
        public IEntityHistoryManager GetEntityHistoryManager(Lannoto.Contracts.Data.Jobs.Job job, BackupHistory sourceBackupHistoryEntry)
        {
            throw new NotSupportedException();
        }
    }
}
