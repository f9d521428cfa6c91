/*
 * Hands out database access for the repository store: it holds the database, connection details
 * and schema builder, and each call opens a new context or unit of work over them. Schema setup
 * runs the builder's create step before its update step.
 */
using System;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.VSS.Repo;

namespace Lannoto.Providers.VssRepo
{
    public class VssRepoProvider : IVssRepo
    {
        private readonly IDatabase database;
        private readonly IDataDefinitionBuilder dataDefinitionBuilder;
        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly IOverrideProvider overrideProvider;
        private readonly ITraceSource Tracer;

        public VssRepoProvider(IDatabase database, IDataDefinitionBuilder dataDefinitionBuilder, ConnectionStringDetails connectionStringDetails, IOverrideProvider overrideProvider, ITraceSource traceSource)
        {
            // The database, schema builder and connection details are required; the override
            // provider and trace source may be null and are only stored.
            this.database = database ?? throw new ArgumentNullException("database");
            this.dataDefinitionBuilder = dataDefinitionBuilder ?? throw new ArgumentNullException("dataDefinitionBuilder");
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException("connectionStringDetails");
            this.overrideProvider = overrideProvider;
            this.Tracer = traceSource;
        }

        public void CreateSchema()
        {
            dataDefinitionBuilder.CreateConfigData();
            dataDefinitionBuilder.UpdateConfigData();
        }

        /// <summary>
        /// Each call creates a separate context, so the caller owns it and must dispose it.
        /// </summary>
        public IVssRepoContext GetDbContext(bool readonlyMode)
        {
            return new VssRepoContext(database, connectionStringDetails, readonlyMode);
        }

        public IVssRepoUow GetVssUow(bool readonlyMode)
        {
            return new VssRepoUow(database, connectionStringDetails, readonlyMode);
        }
    }
}
