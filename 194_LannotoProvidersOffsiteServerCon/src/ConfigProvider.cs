/*
 * Holds the database, schema builder and connection details needed to reach the config store, and
 * creates new contexts or units of work over them on demand. Each Get call opens a fresh database
 * context that the caller owns and releases through the returned object's Dispose.
 */
using System;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;

namespace Lannoto.Providers.OffsiteServer.Config
{
	public class ConfigProvider : IConfigProvider
	{
		private readonly IDatabase database;
		private readonly IDataDefinitionBuilder dataDefinitionBuilder;
		private readonly ConnectionStringDetails connectionStringDetails;
		private readonly ILogProvider logger;

		public ConfigProvider(IDatabase database, IDataDefinitionBuilder dataDefinitionBuilder, ConnectionStringDetails connectionStringDetails, ILogProvider logger = null)
		{
			this.database = database?? throw new ArgumentNullException("database");
			this.dataDefinitionBuilder = dataDefinitionBuilder ?? throw new ArgumentNullException("dataDefinitionBuilder");
			this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException("connectionStringDetails");
			// A missing logger falls back to a BlankLogProvider, so the field is never null after
			// construction.
			this.logger = logger ?? new BlankLogProvider();
		}

		public void CreateConfigSchema()
		{
			this.dataDefinitionBuilder.CreateConfigData();
			this.dataDefinitionBuilder.UpdateConfigData();
		}

		public IConfigContext GetDbContext(bool readonlyMode)
		{
			// Nothing is shared between calls: two calls give two independent contexts, each with
			// its own commit.
			return new ConfigContext(this.database, this.connectionStringDetails, readonlyMode);
		}

		public IConfigUow GetConfigUow(bool readonlyMode)
		{
			return new ConfigUow(this.database, this.connectionStringDetails, readonlyMode);
		}
	}
}
