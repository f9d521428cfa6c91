/*
 * Sets up the result-store schema once, when the provider is built, then gives a new
 * ResultsContext, with its own connection, on each read of DbContext.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.PhysicalBackup.Providers.ResultStore.Helpers;
using System;
using Lannoto.Common.Database.SqliteManagement.Helpers;
using Lannoto.PhysicalBackup.Providers.ResultStore.Interfaces;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.PhysicalBackup.Providers.ResultStore
{
    public class ResultsProvider : IResultsProvider
    {
        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;
        public ResultsProvider(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException(nameof(connectionStringDetails));
            // Runs in the constructor, so the schema is set up before any context is handed out.
            DataDefinitionBuilder.SetupSchema(database, this.connectionStringDetails, typeof(Schema));
        }

        /// <summary>
        /// Each read builds a new context and connection; callers own it and must dispose it.
        /// </summary>
        public IBaseContext<IResultStoreUow> DbContext => new ResultsContext(this.database, connectionStringDetails);
    }
}
