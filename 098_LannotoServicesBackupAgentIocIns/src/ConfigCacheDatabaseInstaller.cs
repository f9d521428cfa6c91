/*
 * Sets up the local configuration cache: one shared ConfigCacheDatabase, a set of read
 * repositories over it, a unit of work, and the provider and context that hand units of work to
 * callers. The two IBasicFactory registrations use AsFactory, so Windsor generates their
 * implementations, and each call resolves from the container, which yields a new instance for
 * transient components. AsFactory needs the TypedFactoryFacility added to the container before
 * these registrations run. The loader, every repository and ConfigurationUow are pinned to the
 * singleton named ConfigurationDatabase, so each new unit of work works over the same database
 * instance. BackupAgentService and JobArchivedSync receive ConfigurationDatabaseProvider by name.
 */
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Cache;
using Lannoto.Providers.Config.Cache.Repositories;

using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    /// <summary>
    /// Installs Configuration cache database
    /// </summary>
    public class ConfigCacheDatabaseInstaller : IWindsorInstaller
    {
        #region IWindsorInstaller Members

        /// <summary>
        /// Installs configuration database providers
        /// </summary>
        /// <param name="container">The container to install the component</param>
        /// <param name="store">The configuration store</param>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // configuration factory
            container.Register(Component.For<IBasicFactory<IConfigurationUow>>()
                .AsFactory()
                .Named("ConfigurationFactory")
                .LifeStyle.Singleton);

            //configuration context factory
            container.Register(Component.For<IBasicFactory<IContext<IConfigurationUow>>>()
                .AsFactory()
                .Named("ContextConfigurationFactory")
                .LifeStyle.Singleton);

            //configurationDatabase
            container.Register(Component.For<IConfigCacheDatabase>()
                .ImplementedBy<ConfigCacheDatabase>()
                .Named("ConfigurationDatabase")
                .LifeStyle.Singleton);

            #region IConfigurationUow repositories

            // The repositories carry no explicit name, so Windsor names each after its
            // implementation type and resolves them by service type. Each is transient and gets a
            // new instance per resolution, while the ConfigurationDatabase they are bound to stays
            // one shared instance.
            container.Register(Component.For<IHostsRead>()
                .ImplementedBy<HostsRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            // The loader is bound to the same ConfigurationDatabase singleton as the read
            // repositories. It is served as the closed generic
            // IDatabaseLoader<IConfigCacheDatabase>, so consumers must request exactly that type.
            container.Register(Component.For<IDatabaseLoader<IConfigCacheDatabase>>()
              .ImplementedBy<ConfigurationDatabaseLoader>()
              .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
              .LifeStyle.Transient);

            container.Register(Component.For<IClustersRead>()
               .ImplementedBy<ClustersRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            container.Register(Component.For<IVirtualMachinesRead>()
               .ImplementedBy<VirtualMachinesRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            container.Register(Component.For<IBackupLocationPoolsRead>()
                .ImplementedBy<BackupLocationPoolsRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IBackupLocationsRead>()
                .ImplementedBy<BackupLocationsRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IMasterEncryptionKeysRead>()
                .ImplementedBy<MasterEncryptionKeysRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<IBackupSchedulesRead>()
                .ImplementedBy<BackupSchedulesRead>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .LifeStyle.Transient);

            container.Register(Component.For<ISandboxRestoreSettingsRead>()
               .ImplementedBy<SandboxRestoreSettingsRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            container.Register(Component.For<ILicensesRead>()
               .ImplementedBy<LicensesRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            container.Register(Component.For<IGlobalsRead>()
               .ImplementedBy<GlobalsRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            container.Register(Component.For<IResetFlagsReads>()
               .ImplementedBy<ResetFalgsRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            container.Register(Component.For<IVmwareGuestCredentialRead>()
               .ImplementedBy<VmwareGuestCredentialRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            container.Register(Component.For<IDedupConfigRead>()
               .ImplementedBy<DedupConfigRead>()
               .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
               .LifeStyle.Transient);

            // Named ConfigurationUow so that the provider and the context below can request it by
            // name. As a transient, every resolution, including each call through the
            // ConfigurationFactory typed factory, yields a separate unit of work over the shared
            // database.
            container.Register(Component.For<IConfigurationUow>()
                .ImplementedBy<ConfigurationUow>()
                .DependsOn(Dependency.OnComponent(typeof(IConfigCacheDatabase), "ConfigurationDatabase"))
                .Named("ConfigurationUow")
                .LifeStyle.Transient);

            #endregion IConfigurationUow repositories

            #region IDatabaseProvider<IConfigurationUow>

            // Transient, so each dependent component gets its own provider. A singleton consumer
            // such as BackupAgentService or JobArchivedSync keeps the one it received for its
            // lifetime. The provider receives a ConfigurationUow resolved at its construction,
            // plus the ContextConfigurationFactory, through which it can create contexts later.
            container.Register(Component.For<IDatabaseProvider<IConfigurationUow>>()
                .ImplementedBy<ConfigurationDatabaseProvider>()
                .Named("ConfigurationDatabaseProvider")
                .DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IContext<IConfigurationUow>>), "ContextConfigurationFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IConfigurationUow), "ConfigurationUow"))
                .LifeStyle.Transient);

            // Each ConfigurationContext gets its own transient ConfigurationUow, plus the
            // ConfigurationFactory typed factory through which it can resolve further units of
            // work from the container.
            container.Register(Component.For<IContext<IConfigurationUow>>()
                .ImplementedBy<ConfigurationContext>()
                .DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IConfigurationUow>), "ConfigurationFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IConfigurationUow), "ConfigurationUow"))
                .LifeStyle.Transient);

            #endregion IDatabaseProvider<IConfigurationUow>


        }

        #endregion IWindsorInstaller Members
    }
}
