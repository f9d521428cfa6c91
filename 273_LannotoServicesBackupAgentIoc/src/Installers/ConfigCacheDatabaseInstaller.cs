/*
 * Wires the configuration cache: one shared ConfigCacheDatabase singleton, a set of transient read
 * repositories over it, a transient unit of work, and two typed factories that hand out units of
 * work and contexts on demand. Objects nest from ConfigurationDatabaseProvider, which holds a
 * factory for contexts, to each ConfigurationContext, which holds a factory for units of work,
 * down to ConfigurationUow. All of them sit on the same database instance. Named overrides tie
 * each piece to a specific registration, so another component offering the same service cannot be
 * injected instead.
 */
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Cache;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Repositories = Lannoto.Providers.Config.Cache.Repositories;
using Windsor = Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ConfigCacheDatabaseInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // AsFactory makes Windsor generate the IBasicFactory implementation, whose methods
            // resolve IConfigurationUow from the container; this only works when the
            // TypedFactoryFacility has been added to the container. Because ConfigurationUow is
            // transient, each resolution through the factory yields a new unit of work.
            container.Register(Component.For<IBasicFactory<IConfigurationUow>>()
                .AsFactory()
                .Named("ConfigurationFactory").LifeStyle.Singleton);

            // This second typed factory produces contexts. ConfigurationDatabaseProvider receives
            // it under this name, so the provider can create contexts after construction instead
            // of getting only one.
            container.Register(Component.For<IBasicFactory<IContext<IConfigurationUow>>>()
                .AsFactory()
                .Named("ContextConfigurationFactory")
                .LifeStyle.Singleton);

            // Database
            container.Register(Component.For<IConfigCacheDatabase>().ImplementedBy<ConfigCacheDatabase>().Named("ConfigurationDatabase")
                .LifeStyle.Singleton);

            // Every read repository below follows the same pattern. Each is transient, so every
            // resolution builds a new object, but each is pinned to the singleton named
            // ConfigurationDatabase, so all of them read the one shared cache instance. None calls
            // Named, so Windsor uses the implementation's full type name as the component name.
            container.Register(Component.For<IHostsRead>().ImplementedBy<Repositories.HostsRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            // Registered with the same shared database dependency as the readers, so it works on
            // the very instance they read.
            container.Register(Component.For<IDatabaseLoader<IConfigCacheDatabase>>().ImplementedBy<Repositories.ConfigurationDatabaseLoader>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IClustersRead>().ImplementedBy<Repositories.ClustersRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IVirtualMachinesRead>().ImplementedBy<Repositories.VirtualMachinesRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IBackupLocationPoolsRead>().ImplementedBy<Repositories.BackupLocationPoolsRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IBackupLocationsRead>().ImplementedBy<Repositories.BackupLocationsRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IMasterEncryptionKeysRead>().ImplementedBy<Repositories.MasterEncryptionKeysRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IBackupSchedulesRead>().ImplementedBy<Repositories.BackupSchedulesRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<ISandboxRestoreSettingsRead>().ImplementedBy<Repositories.SandboxRestoreSettingsRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<ILicensesRead>().ImplementedBy<Repositories.LicensesRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IGlobalsRead>().ImplementedBy<Repositories.GlobalsRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IResetFlagsReads>().ImplementedBy<Repositories.ResetFalgsRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            container.Register(Component.For<IVmwareGuestCredentialRead>().ImplementedBy<Repositories.VmwareGuestCredentialRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IStoreServiceConfigRead>().ImplementedBy<Repositories.StoreServiceConfigRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            // Named so the provider and the context below can request it by name. Being transient,
            // each of those consumers receives its own unit of work, while all units still share
            // the singleton database.
            container.Register(Component.For<IConfigurationUow>().ImplementedBy<ConfigurationUow>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .Named("ConfigurationUow")
                .LifeStyle.Transient);

            // Transient, but a singleton that depends on it by name, such as JobArchivedSync,
            // keeps one provider instance for its whole lifetime. The provider holds one unit of
            // work from construction and can obtain more contexts from the factory.
            container.Register(Component.For<IDatabaseProvider<IConfigurationUow>>()
                .ImplementedBy<ConfigurationDatabaseProvider>()
                .Named("ConfigurationDatabaseProvider")
                .DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IContext<IConfigurationUow>>), "ContextConfigurationFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IConfigurationUow), "ConfigurationUow"))
                .LifeStyle.Transient);

            // Each context gets its own unit of work, plus the ConfigurationFactory for resolving
            // more. It has no name, so the ContextConfigurationFactory typed factory finds it by
            // service type.
            container.Register(Component.For<IContext<IConfigurationUow>>()
                .ImplementedBy<ConfigurationContext>()
                .DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IConfigurationUow>), "ConfigurationFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IConfigurationUow), "ConfigurationUow"))
                .LifeStyle.Transient);
        }

        #endregion Public Methods
    }
}
