/*
 * Registers the backup agent's VSS snapshot stack: Hyper-V configuration, VSS backup providers,
 * the coordinated VSS handler, the snapshot queue, the VSS manager and the components built on it.
 * Short-lived objects (HyperVConfig, VssBackupProvider) are transient and reached through
 * singleton typed factories. The VSS manager is the hub: it receives those factories, the handler,
 * the queue and the CBT provider. The snapshot handler and garbage collector in turn depend on the
 * manager by name. Most components log through the component named "VssHandlerLogProvider".
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.VSS.Facade;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.Snapshot.SnapshotQueue;
using Lannoto.Providers.SnapshotFacade;
using Lannoto.Providers.Vss;
using Lannoto.Providers.Vss.Cache;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.BackupAgent.Ioc.Helpers;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class VssInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            #region HyperV Config

            // Transient, so each request for IHyperVConfig, including each call of the factory
            // below, builds a separate instance.
            container.Register(
                Component.For<IHyperVConfig>()
                    .ImplementedBy<HyperVConfig>()
                    .Named("HyperVConfig")
                    .LifeStyle.Transient
                );

            // The typed factory facility implements IHyperVConfigFactory; calling its methods
            // resolves the HyperVConfig component from the container.
            container.Register(
                Component.For<IHyperVConfigFactory>()
                    .AsFactory()
                    .Named("HyperVConfigFactory")
                    .LifeStyle.Singleton
                );

            #endregion

            #region VSS

            // Transient and normally obtained through VssBackupProviderFactory. Hyper-V
            // configuration reaches it through a factory rather than one injected instance, so it
            // can create configs as needed.
            container.Register(
                Component.For<IVssBackupProvider>()
                    .ImplementedBy<VssBackupProvider>()
                    .Named("VssBackupProvider")
                    .DependsOn(Dependency.OnComponent(typeof(IHyperVConfigFactory), "HyperVConfigFactory"))
                    .DependsOn(Dependency.OnComponent(typeof(IPathTimestampProvider), "PathTimestampProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IControllerLoggerPathBuilder), "ControllerLoggerPathBuilder"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                    .LifeStyle.Transient
                );

            // The singleton VSS manager depends on this factory instead of on IVssBackupProvider
            // directly. A transient injected straight into a singleton would be created once and
            // live as long as the manager.
            container.Register(
               Component.For<IVssBackupProviderFactory>()
                   .AsFactory()
                   .Named("VssBackupProviderFactory")
                   .LifeStyle.Singleton
               );

            #endregion

            // This handler and the WCF snapshot queue below get the same proxy helper, connection
            // manager and log provider overrides. Both are singletons, so each keeps these
            // dependencies for the container's lifetime.
            container.Register(
                Component.For<IVssHandler>()
                    .ImplementedBy<CoordinatedVssHandler>()
                    .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                    .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                    .Named("CoordinatedVssHandler")
                    .LifeStyle.Singleton
                );

            container.Register(
                Component.For<ISnapshotQueue>()
                    .ImplementedBy<SnapshotQueueWcf>()
                    .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                    .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                    .Named("SnapshotQueueWcf")
                    .LifeStyle.Singleton
                );

            // The "CoordinatedVssHandler" dependency is keyed by dependency name, not type, so it
            // binds only the dependency whose name matches that string. serviceName is a fixed
            // constant from the startup helper, also passed to the garbage collector.
            container.Register(
                Component.For<IVssManager>()
                    .ImplementedBy<VssManager>()
                    .Named("VssManager")
                    .DependsOn(Dependency.OnComponent(typeof(IOverrideProvider), "OverrideProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IPathTimestampProvider), "PathTimestampProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IVssBackupProviderFactory), "VssBackupProviderFactory"))
                    .DependsOn(Dependency.OnComponent("CoordinatedVssHandler", "CoordinatedVssHandler"))
                    .DependsOn(Dependency.OnComponent(typeof(ISnapshotQueue), "SnapshotQueueWcf"))
                    .DependsOn(Dependency.OnComponent(typeof(ICbtProvider), "CbtProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IConfigurationUow>), "ConfigurationDatabaseProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IProviderFactory), "ProviderFactory"))
                    .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                    .LifeStyle.Singleton
                );

            // No overrides, so each dependency comes from the default component for its type; the
            // provider factory installer refers to it by this name.
            container.Register(
                Component.For<IVssMetadataProvider>()
                    .ImplementedBy<VssMetadataProvider>()
                    .Named("VssMetadataProvider")
                    .LifeStyle.Singleton
            );

            // Shares the singleton VSS manager and the CBT provider registered by the snapshot
            // installer under "CbtProvider".
            container.Register(
                Component.For<ISnapshotHandler>()
                    .ImplementedBy<SnapshotHandler>()
                    .Named("SnapshotHandler")
                    .DependsOn(Dependency.OnComponent(typeof(IVssManager), "VssManager"))
                    .DependsOn(Dependency.OnComponent(typeof(ICbtProvider), "CbtProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                    .LifeStyle.Singleton
                );

            // Depends on both the VSS manager and the snapshot handler, so resolving it first
            // builds those singletons if they do not exist yet. Every named component listed here
            // must be resolvable at that point.
            container.Register(
                Component.For<ISnapshotGarbageCollector>()
                    .ImplementedBy<SnapshotGarbageCollector>()
                    .Named("SnapshotGarbageCollector")
                    .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IConfigurationUow>), "ConfigurationDatabaseProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IVssManager), "VssManager"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IDriveProvider), "DirectDriveProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IProviderFactory), "ProviderFactory"))
                    .DependsOn(Dependency.OnComponent(typeof(ISnapshotHandler), "SnapshotHandler"))
                    .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                    .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                    .LifeStyle.Singleton
                );
        }
    }
}
