/*
 * Maps each config repository interface type to a delegate that builds its implementation from a
 * database context and a database handle. The constructor that takes a provider fills the map with
 * the built-in repositories, and each delegate closes over that provider so a repository can later
 * ask it for the others. The dictionary constructor accepts any map instead. Lookups return the
 * delegate without invoking it, which leaves construction and caching to the caller,
 * RepositoryProvider.
 */
namespace Lannoto.Providers.Config.Factories
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Interfaces.Config;
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Providers.Config.Repositories;

    public class RepositoryFactory
    {
        /// <summary>
        /// Keyed by the exact type requested; the values return object, so the caller must cast the
        /// result to that type.
        /// </summary>
        private readonly IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> repositoryFactories;

        private IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> GetConfigRepositoryFactories(
            IRepositoryProvider repositoryProvider)
        {
            // Each lambda captures the same repositoryProvider but runs only when invoked later,
            // so the provider may still be inside its own constructor when this map is built.
            // Lookup is by the requested interface, so a new repository needs one entry here under
            // the interface callers will ask for.
            return new Dictionary<Type, Func<IDatabaseContext, IDatabase, object>>
            {
                { typeof(IHosts), (dbContext, database) => new Hosts(dbContext, database, repositoryProvider) },
                { typeof(IClusters), (dbConext, database) => new Clusters(dbConext, database, repositoryProvider) },
                { typeof(IVirtualMachines), (dbContext, database) => new VirtualMachines(dbContext, database, repositoryProvider) },
                { typeof(IBackupLocationPools), (dbContext, database) => new BackupLocationPools(dbContext, database, repositoryProvider) },
                { typeof(IBackupLocations), (dbContext, database) => new BackupLocations(dbContext, database, repositoryProvider) },
                { typeof(IMasterEncryptionKeys), (dbContext, database) => new MasterEncryptionKeys(dbContext, database, repositoryProvider) },
                { typeof(ILannotoUsers), (dbContext, database) => new LannotoUsers(dbContext, database, repositoryProvider) },
                { typeof(IBackupSchedules), (dbContext, database) => new BackupSchedules(dbContext, database, repositoryProvider) },
                { typeof(ISandboxRestoreSettings), (dbContext, database) => new SandboxRestoreSettings(dbContext, database, repositoryProvider) },
                { typeof(ISuccessfulSandboxRestores), (dbContext, database) => new SuccessfulSandboxRestores(dbContext, database, repositoryProvider) },
                { typeof(INotificationSettings), (dbContext, database) => new NotificationSettings(dbContext, database, repositoryProvider) },
                { typeof(IOffsiteCopySettings), (dbContext, database) => new OffsiteCopySettings(dbContext, database, repositoryProvider) },
                { typeof(IVirtualMachineOffsiteLocationPools), (dbContext, database) => new VirtualMachineOffsiteLocationPools(dbContext, database, repositoryProvider) },                                
                { typeof(IProtectedDatas), (dbContext, database) => new ProtectedDatas(dbContext, database, repositoryProvider) },                
                { typeof(IProtectedDataExports), (dbContext, database) => new ProtectedDataExports(dbContext, database, repositoryProvider) },                
                { typeof(IResetFlags), (dbContext, database) => new ResetFlags(dbContext, database, repositoryProvider) },                
                { typeof(ICredentials), (dbContext, database) => new Credentials(dbContext, database, repositoryProvider) },                                
                { typeof(IGlobals), (dbContext, database) => new Globals(dbContext, database, repositoryProvider) },                
                { typeof(ILicenses), (dbContext, database) => new Licenses(dbContext, database, repositoryProvider) },
                { typeof(IVmwareGuestCredential), (dbContext, database) => new VmwareGuestCredentials(dbContext, database, repositoryProvider) },
                { typeof(IBackupAgents), (dbContext, database) => new BackupAgents(dbContext, database, repositoryProvider) },                
                { typeof(IRetentionPolicies), (dbContext, database) => new RetentionPolicies(dbContext, database, repositoryProvider) },   
                { typeof(IMaintenanceRoutine), (dbContext, database) => new MaintenanceRoutines(dbContext, database, repositoryProvider) },                
            };
        }

        /// <summary>
        /// RepositoryProvider calls this constructor and passes itself.
        /// </summary>
        public RepositoryFactory(IRepositoryProvider repositoryProvider)
        {
            this.repositoryFactories = this.GetConfigRepositoryFactories(repositoryProvider);
        }

        /// <summary>
        /// The given dictionary is stored by reference, not copied, so entries the caller adds or
        /// removes afterwards change what this factory returns.
        /// </summary>
        public RepositoryFactory(IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> factories)
        {
            this.repositoryFactories = factories;
        }

        public Func<IDatabaseContext, IDatabase, object> GetRepositoryFactory<T>()
        {
            // Matching is on exact type, not assignability: GetRepositoryFactory<IHosts>() yields
            // the delegate that builds Hosts, while GetRepositoryFactory<Hosts>() finds no key and
            // returns null rather than throwing.
            this.repositoryFactories.TryGetValue(typeof(T), out var factory);
            return factory;
        }
    }
}
