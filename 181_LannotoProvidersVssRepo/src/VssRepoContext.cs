/*
 * Wraps one database context, opened from the given connection details and read-only flag, and
 * passes command creation, commit and disposal straight to it.
 */
using System;
using System.Data;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.VSS.Repo;

namespace Lannoto.Providers.VssRepo
{
    public class VssRepoContext : IVssRepoContext
    {
        private IDatabaseContext dbContext;

        public VssRepoContext(IDatabase connectionProvider, ConnectionStringDetails connectionStringDetails, bool readonlyMode)
        {
            if (connectionProvider == null)
            {
                throw new ArgumentNullException("connectionProvider");
            }

            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }

            // The context is opened once here, and every command made through this object uses it
            // until Dispose; SaveChanges commits its pending work.
            this.dbContext = connectionProvider.GetContext(connectionStringDetails, readonlyMode);
        }

        public IDbCommand CreateCommand()
        {
            return this.dbContext.CreateCommand();
        }
      
        public void SaveChanges()
        {
            this.dbContext.Commit();
        }

        /// <summary>
        /// The field is not cleared, so later calls still reach the same, now disposed, context.
        /// </summary>
        public void Dispose()
        {
            this.dbContext.Dispose();
        }
    }
}
