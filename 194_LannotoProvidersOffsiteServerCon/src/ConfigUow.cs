/*
 * Groups the config repositories over one shared database context, so changes made through any of
 * them are committed together by a single SaveChanges. The constructor opens the context and
 * builds a RepositoryProvider on it; every repository property then asks that provider for its
 * interface type. A read-only unit of work can still read through the repositories but throws on
 * SaveChanges. Dispose releases the context for all repositories at once.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using IBackupLocations = Lannoto.Contracts.OffsiteServer.Interfaces.Config.IBackupLocations;
using IClusters = Lannoto.Contracts.OffsiteServer.Interfaces.Config.IClusters;
using IDataVerificationSettings = Lannoto.Contracts.OffsiteServer.Interfaces.Config.IDataVerificationSettings;
using IGlobals = Lannoto.Contracts.OffsiteServer.Interfaces.Config.IGlobals;
using Lannoto.Providers.OffsiteServer.Config.Factories;
using System;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Providers.OffsiteServer.Config
{
	/// <summary>
	/// UOW for all things Config stored in the OPS database.
	/// </summary>
	public class ConfigUow : IConfigUow
	{
		private readonly IRepositoryProvider repositoryProvider;

		public readonly bool ReadonlyMode;
		private readonly ITraceSource Tracer;
		private IDatabaseContext dbContext;

		public ConfigUow(IDatabase connectionProvider, ConnectionStringDetails connectionStringDetails, bool readonlyMode)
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
			// Unlike ConfigContext, the tracer here comes from the IDatabase rather than from the
			// opened context.
			this.Tracer = connectionProvider.Tracer;
			this.dbContext = connectionProvider.GetContext(connectionStringDetails, this.ReadonlyMode);
			// The provider receives this same context, which is what lets all repositories below
			// share one commit.
			this.repositoryProvider = new RepositoryProvider(connectionProvider, this.dbContext);
		}

		public void SaveChanges()
		{
			// Read-only units never commit; the caller gets an InvalidOperationException instead.
			if (this.ReadonlyMode)
			{
				throw new InvalidOperationException("ConfigUow SaveChanges called with null transaction");
			}

			this.dbContext.Commit();
		}

		public IBackupLocations BackupLocations
		{
			get { return this.GetRepo<IBackupLocations>(); }
		}

		public IUserAccounts UserAccounts
		{
			get { return this.GetRepo<IUserAccounts>(); }
		}

		public IUserAccountLocations UserAccountLocations
		{
			get { return this.GetRepo<IUserAccountLocations>(); }
		}

		public IEntityRetentionPolicies EntityRetentionPolicies
		{
			get { return this.GetRepo<IEntityRetentionPolicies>(); }
		}

		public ICredentials Credentials
		{
			get { return this.GetRepo<ICredentials>(); }
		}

		public IProtectedDatas ProtectedDatas
		{
			get { return this.GetRepo<IProtectedDatas>(); }
		}

		public IGlobals Globals
		{
			get { return this.GetRepo<IGlobals>(); }
		}

		public IDataVerificationSettings DataVerificationSettings
		{
			get { return this.GetRepo<IDataVerificationSettings>(); }
		}

		public IOffsiteCopySettings OffsiteCopySettings
		{
			get { return this.GetRepo<IOffsiteCopySettings>(); }
		}
		public IVirtualMachineOffsiteLocationPools VirtualMachineOffsiteLocationPools
		{
			get { return this.GetRepo<IVirtualMachineOffsiteLocationPools>(); }
		}

		public IReplicationHosts ReplicationHosts
		{
			get { return this.GetRepo<IReplicationHosts>(); }
		}

		public IClusters Clusters
		{
			get { return this.GetRepo<IClusters>(); }
		}

		public IAccountHostLinks AccountHostLinks
		{
			get { return this.GetRepo<IAccountHostLinks>(); }
		}

		/// <summary>
		/// Resolves a repository by interface type through the provider; whether the result is
		/// cached or built anew is decided by RepositoryProvider.
		/// </summary>
		private T GetRepo<T>() where T : class
		{
			return this.repositoryProvider.GetRepository<T>();
		}

		public void Dispose()
		{
			// Nulling the context makes repeated Dispose calls harmless; the unit of work must not
			// be used after this.
			if (this.dbContext != null)
			{
				this.dbContext.Dispose();
				this.dbContext = null;
			}
		}
	}
}
