using System;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement.Helpers;
using Lannoto.Contracts.Data.Database;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Helpers;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue
{
    /// <summary>
    /// The catalogue database provider, in charge of the search catalogues index version.
    /// </summary>
    /// <seealso cref="Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces.ICatalogueProvider" />
    public class CatalogueProvider : ICatalogueProvider
    {
        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;

        /// <summary>
        /// Initializes a new instance of the <see cref="CatalogueProvider"/> class.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// database
        /// or
        /// connectionStringDetails
        /// </exception>
        public CatalogueProvider(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            // Both checks run before the schema setup, so a null argument never reaches the
            // database.
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException(nameof(connectionStringDetails));

            // The schema is set up each time a provider is built, which happens whenever the store
            // switches to a new database path.
            DataDefinitionBuilder.SetupSchema(database, connectionStringDetails, typeof(Schema));
        }


        /// <summary>
        /// Gets the database context.
        /// </summary>
        /// <value>
        /// The context.
        /// </value>
        public IBaseContext<ICatalogueStoreUow> DbContext => new ResultsContext(database, connectionStringDetails);
    }
}
