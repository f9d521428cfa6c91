/*
 * Unit of work over one database context. The constructor opens the context in the requested mode
 * and builds a RepositoryProvider on it. The infrastructure, replication and target-host
 * repositories are all fetched from that provider, so their changes go through the same context
 * and are committed by one SaveChanges before Dispose releases it.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Providers.ReplicationSummary.Factories;
using System;

namespace Lannoto.Providers.ReplicationSummary
{
    public class ReplicationSummaryUow : IReplicationSummaryUow, IDisposable
    {
        private readonly bool readonlyMode;
        IDatabaseContext dbContext;
        IRepositoryProvider repositoryProvider;

        public ReplicationSummaryUow(IDatabase connectionProvider, ConnectionStringDetails connectionStringDetails, bool readonlyMode)
        {
            if (connectionProvider == null)
                throw new ArgumentNullException("connectionProvider");
            if (connectionStringDetails == null)
                throw new ArgumentNullException("ConnectionStringDetails");

            this.readonlyMode = readonlyMode;
            dbContext = connectionProvider.GetContext(connectionStringDetails, readonlyMode);
            // The provider gets the same context as this unit of work, which is what ties
            // repository writes to SaveChanges here.
            repositoryProvider = new RepositoryProvider(connectionProvider, dbContext);
        }

        public IInfrastructureSummary Infrastructure
        {
            get
            {
                return GetRepo<IInfrastructureSummary>();
            }
        }

        public IReplication Replication
        {
            get
            {
                return GetRepo<IReplication>();
            }
        }
        public IReplicationTargetHost ReplicationTargetHost
        {
            get
            {
                return GetRepo<IReplicationTargetHost>();
            }
        }

        public void SaveChanges()
        {
            dbContext.Commit();
        }

        /// <summary>
        /// Each property access asks the provider again for the repository of type T.
        /// </summary>
        private T GetRepo<T>()
            where T : class
        {
            return repositoryProvider.GetRepository<T>();
        }

        public void Dispose()
        {
            // Clearing the field after disposing makes a second Dispose a no-op.
            if (dbContext != null)
            {
                dbContext.Dispose();
                dbContext = null;
            }
        }
    }
}
