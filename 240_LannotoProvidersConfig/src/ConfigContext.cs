/*
 * Wraps one database context opened from a connection provider, in read-only or writable mode, and
 * exposes command creation, commit and disposal over it. The constructor opens the context at
 * once; SaveChanges commits only when the context was opened writable, and Dispose releases it a
 * single time.
 */
using System;
using System.Data;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Enums.Types;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Providers.Config
{
    public class ConfigContext : IConfigContext
    {
        private readonly ITraceSource Tracer;

        public readonly bool ReadonlyMode;
        private IDatabaseContext dbContext;

        public ConfigContext(IDatabase connectionProvider, ConnectionStringDetails connectionStringDetails,
            bool readonlyMode)
        {
            if (connectionProvider == null)
                throw new ArgumentNullException("database");
            if (connectionStringDetails == null)
                throw new ArgumentNullException("connectionStringDetails");

            ReadonlyMode = readonlyMode;
            // The mode flag goes to GetContext as well as being kept here for the SaveChanges
            // check.
            dbContext = connectionProvider.GetContext(connectionStringDetails, readonlyMode);
            Tracer = dbContext.Tracer;
        }

        public IDbCommand CreateCommand()
        {
            return dbContext.CreateCommand();
        }

        public void SaveChanges()
        {
            if (ReadonlyMode)
            {
                throw new InvalidOperationException(ErrCodes.ALTERR_CONFIGCONTEXT_001.ToString());
            }
            dbContext.Commit();
        }

        public void Dispose()
        {
            if (dbContext == null)
                return;
            dbContext.Dispose();
            // Clearing the field makes a second Dispose call return early at the null check.
            dbContext = default(IDatabaseContext);
        }
    }
}
