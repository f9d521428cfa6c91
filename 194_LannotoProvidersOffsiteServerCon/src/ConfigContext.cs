/*
 * Wraps one database context opened through the supplied IDatabase, handing out commands on it and
 * committing its work only when it was not opened read-only.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using System;
using System.Data;

namespace Lannoto.Providers.OffsiteServer.Config
{
	/// <summary>
	/// Sets up the Database Connection to the config DataStore
	/// </summary>
	public class ConfigContext : IConfigContext
	{
		/// <summary>
		/// Fixed at construction; when true, SaveChanges refuses to commit and throws instead.
		/// </summary>
		public readonly bool ReadonlyMode;
		private readonly ITraceSource Tracer;
		private IDatabaseContext dbContext;

		public ConfigContext(IDatabase connectionProvider, ConnectionStringDetails connectionStringDetails, bool readonlyMode)
		{
			if (connectionProvider == null)
			{
				throw new ArgumentNullException("database");
			}

			if (connectionStringDetails == null)
			{
				throw new ArgumentNullException("connectionStringDetails");
			}

			this.ReadonlyMode = readonlyMode;
			// The read-only flag is passed to GetContext as well, so the underlying context itself
			// is opened in that mode.
			this.dbContext = connectionProvider.GetContext(connectionStringDetails, readonlyMode);
			this.Tracer = this.dbContext.Tracer;
		}

		public IDbCommand CreateCommand()
		{
			return this.dbContext.CreateCommand();
		}

		public void SaveChanges()
		{
			if (this.ReadonlyMode)
			{
				throw new InvalidOperationException("ALTERR_CONFIGCONTEXT_001");
			}

			this.dbContext.Commit();
		}

		public void Dispose()
		{
			if (this.dbContext != null)
			{
				this.dbContext.Dispose();
				// Clearing the field makes a second Dispose a no-op; CreateCommand and SaveChanges
				// must not be called after this.
				this.dbContext = null;
			}
		}
	}
}
