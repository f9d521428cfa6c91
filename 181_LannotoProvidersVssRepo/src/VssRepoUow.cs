/*
 * Unit of work over one database context: the constructor opens the context and builds a
 * repository provider around it, so repositories handed out here act within that context until
 * SaveChanges commits it.
 */
using System;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Contracts.Interfaces.VSS.Repo.Repositories;
using Lannoto.Providers.VssRepo.Factories;

namespace Lannoto.Providers.VssRepo
{
    public class VssRepoUow : IVssRepoUow
    {
        private readonly IRepositoryProvider repositoryProvider;
        private readonly bool readonlyMode;

        private IDatabaseContext dbContext;

        public VssRepoUow(IDatabase connectionProvider, ConnectionStringDetails connectionStringDetails, bool readonlyMode)
        {
            if (connectionProvider == null)
            {
                throw new ArgumentNullException("connectionProvider");
            }

            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }
            this.readonlyMode = readonlyMode;
            this.dbContext = connectionProvider.GetContext(connectionStringDetails, readonlyMode);
            // The provider is given the context just opened, so it has to be built after
            // GetContext.
            this.repositoryProvider = new RepositoryProvider(connectionProvider, this.dbContext);
        }

        public void SaveChanges()
        {
            this.dbContext.Commit();
        }

        #region ISnapshotRepository
        /// <summary>
        /// Looked up through the repository provider on every read of this property.
        /// </summary>
        public ISnapshotRequests SnapshotRequests { get { return this.GetRepo<ISnapshotRequests>(); } }

        #endregion

        #region Repositories


        private T GetRepo<T>() where T : class
        {
            return this.repositoryProvider.GetRepository<T>();
        }
        #endregion

        public void Dispose()
        {
            // Clearing the field after disposing makes repeated Dispose calls do nothing.
            if (this.dbContext != null)
            {
                this.dbContext.Dispose();
                this.dbContext = null;
            }
        }
    }
}
