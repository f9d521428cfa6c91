/*
 * Wraps one database context, opened through the given IDatabase in read-only or writable mode,
 * and hands out commands on it; callers create and run commands, call SaveChanges to commit, then
 * dispose the instance to release the context.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using System;
using System.Data;

namespace Lannoto.Providers.ReplicationSummary
{
    public class ReplicationSummaryContext : IReplicationSummaryContext
    {
        IDatabaseContext dbContext;
        private readonly bool readonlyMode = true;
        public ReplicationSummaryContext(IDatabase connectionProvider, ConnectionStringDetails connectionStringDetails, bool readonlyMode)
        {
            if (connectionProvider == null)
                throw new ArgumentNullException("database");
            if (connectionStringDetails == null)
                throw new ArgumentNullException("connectionStringDetails");

            this.readonlyMode = readonlyMode;
            // The context is opened once here, and every command and commit of this instance goes
            // through it.
            dbContext = connectionProvider.GetContext(connectionStringDetails, readonlyMode);
        }

        public IDbCommand CreateCommand()
        {
            return dbContext.CreateCommand();
        }

        public void SaveChanges()
        {
            dbContext.Commit();
        }

        public void Dispose()
        {
            // Clearing the field after disposing makes a repeated Dispose do nothing.
            if (dbContext != null)
            {
                dbContext.Dispose();
                dbContext = null;
            }
        }
    }
}
