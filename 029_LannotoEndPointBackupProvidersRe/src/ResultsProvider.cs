/*
 * Sets up the results store's schema from the Schema type when constructed, then builds a fresh
 * ResultsContext on every DbContext read. All contexts share one database and one set of
 * connection details.
 */
namespace Lannoto.EndPointBackup.Providers.ResultStore
{
    using System;
    using System.Runtime.CompilerServices;
    using Lannoto.Common.Database.Contract.Interface;
    using Lannoto.Common.Database.SqliteManagement.Helpers;
    using Lannoto.Contracts.Data.Database;
    using EndPointBackup.Providers.ResultStore.Helpers;
    using Interfaces;

    /// <summary>
    ///   Provides access to the results store
    /// </summary>
    public class ResultsProvider : IResultsProvider
    {

        /// <summary>
        ///Initializes a new instance of the <see cref="ResultsProvider" /> class.
        /// </summary>
        public ResultsProvider(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            // Null checks run before schema setup, so a missing dependency fails before any
            // database work.
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException(nameof(connectionStringDetails));

            // Runs once per provider, before any context can be obtained.
            DataDefinitionBuilder.SetupSchema(database, connectionStringDetails, typeof(Schema));
        }

        /// <inheritdoc />
        public IBaseContext<IResultStoreUow> DbContext => new ResultsContext(database, connectionStringDetails);

        // For DI
        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;
    }
}
