/*
 * Registers the VSS and snapshot pipeline. The Hyper-V configuration and the VSS backup provider
 * are transient and are reached through generated factories. The handler, snapshot queue, VSS
 * manager, metadata provider, snapshot handler and garbage collector are singletons. Nearly every
 * dependency is bound by component name, including names registered by the override,
 * path-building, snapshot and provider factory installers, so all of them must have run before any
 * of these components is resolved. Windsor resolves lazily, so the order in which installers
 * register does not matter.
 */
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.Vss;
using Lannoto.Providers.Vss.Cache;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.VSS.Facade;
using Lannoto.Providers.SnapshotFacade;
using Lannoto.Providers.Snapshot.SnapshotQueue;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class VssInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Transient, so each request through HyperVConfigFactory gets a new configuration. The
            // factory on the next line is generated by AsFactory and needs the typed factory
            // facility on the container.
            container.Register(Component.For<IHyperVConfig>().ImplementedBy<HyperVConfig>().Named("HyperVConfig").LifeStyle.Transient);
            container.Register(Component.For<IHyperVConfigFactory>().Named("HyperVConfigFactory").AsFactory().LifeStyle.Singleton);
            // Transient, with every dependency bound by name. The factory it receives is the
            // singleton HyperVConfigFactory, so all backup providers share one factory, and the
            // VSS handler log provider is shared with the other VSS components here.
            container.Register(Component.For<IVssBackupProvider>().ImplementedBy<VssBackupProvider>()
                .Named("VssBackupProvider")
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IHyperVConfigFactory), "HyperVConfigFactory"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IPathTimestampProvider), "PathTimestampProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                .LifeStyle.Transient);
            // A generated factory through which the singleton VssManager can obtain new transient
            // backup providers instead of holding one fixed instance.
            container.Register(Component.For<IVssBackupProviderFactory>().Named("VssBackupProviderFactory").AsFactory().LifeStyle.Singleton);
            // Registered under the name CoordinatedVssHandler, which VssManager binds by parameter
            // name rather than by service type.
            container.Register(Component.For<IVssHandler>().ImplementedBy<CoordinatedVssHandler>()
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                .Named("CoordinatedVssHandler")
                .LifeStyle.Singleton);
            // Bound to the same proxy helper, connection manager and log provider as the
            // coordinated handler; VssManager receives it by the name SnapshotQueueWcf.
            container.Register(Component.For<ISnapshotQueue>().ImplementedBy<SnapshotQueueWcf>()
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                .Named("SnapshotQueueWcf")
                .LifeStyle.Singleton);
            // This singleton combines the override provider, the path providers, the backup
            // provider factory, the coordinated handler, the snapshot queue, the CBT provider,
            // service credentials, the log and the configuration database. SnapshotHandler and
            // SnapshotGarbageCollector both take it by name, so they share this single instance.
            container.Register(Component.For<IVssManager>().ImplementedBy<VssManager>().Named("VssManager")
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IOverrideProvider), "OverrideProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IPathTimestampProvider), "PathTimestampProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IVssBackupProviderFactory), "VssBackupProviderFactory"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent("CoordinatedVssHandler", "CoordinatedVssHandler"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ISnapshotQueue), "SnapshotQueueWcf"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ICbtProvider), "CbtProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IDatabaseProvider<IConfigurationUow>), "ConfigurationDatabaseProvider"))
                .LifeStyle.Singleton);
            // Has no named dependencies; the provider factory installer injects it by the name
            // VssMetadataProvider.
            container.Register(Component.For<IVssMetadataProvider>().ImplementedBy<VssMetadataProvider>().Named("VssMetadataProvider").LifeStyle.Singleton);
            // Receives the same VssManager and CbtProvider singletons that the other components
            // here use.
            container.Register(Component.For<ISnapshotHandler>().ImplementedBy<SnapshotHandler>().Named("SnapshotHandler")
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IVssManager), "VssManager"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ICbtProvider), "CbtProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                .LifeStyle.Singleton);
            // Pulls in the provider factory by name, so creating the collector the first time also
            // resolves that factory's whole dependency graph. The collector also gets the snapshot
            // handler, VssManager, drive provider, credential management and configuration
            // database.
            container.Register(Component.For<ISnapshotGarbageCollector>().ImplementedBy<SnapshotGarbageCollector>().Named("SnapshotGarbageCollector")
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IDatabaseProvider<IConfigurationUow>), "ConfigurationDatabaseProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IVssManager), "VssManager"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(Contracts.Interfaces.DriveManagement.IDriveProvider), "DirectDriveProvider"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(Contracts.Interfaces.IProviderFactory), "ProviderFactory"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ISnapshotHandler), "SnapshotHandler"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .LifeStyle.Singleton);
        }
    }
}
