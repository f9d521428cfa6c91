/*
 * Registers the change-tracking and volume bitmap components used for snapshots, all as singletons
 * created once on first resolution and then shared. Three of them have no overrides and get each
 * dependency from Windsor's default component for its type; only the bitmap store is pinned to
 * named components. The VSS installer refers to "CbtProvider" by name when it wires the VSS
 * manager and snapshot handler.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Snapshot.Pelvevia;
using Lannoto.Providers.Snapshot.Operations;
using Lannoto.Providers.Snapshot.Store;
using Lannoto.Providers.Snapshot.VssTracker.Interfaces;
using Lannoto.Providers.Snapshot.VssTracker.Providers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class SnaphotInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
               Component.For<ICbtProvider>()
                   .ImplementedBy<CbtProvider>()
                   .Named("CbtProvider")
                   .LifeStyle.Singleton
            );

            container.Register(
                Component.For<IVssTrackerProvider>()
                    .ImplementedBy<VssTrackerProvider>()
                    .Named("VssTrackerProvider")
                    .LifeStyle.Singleton
            );

            container.Register(
                Component.For<IVolumeBitmapManager>()
                    .ImplementedBy<VolumeBitmapManager>()
                    .Named("VolumeBitmapManager")
                    .LifeStyle.Singleton
            );

            // IVolumeBitmapStore resolves to the transmitter. It receives the custom-auth proxy
            // helper, the connection manager and the same "VssHandlerLogProvider" component that
            // the VSS components use.
            container.Register(
                Component.For<IVolumeBitmapStore>()
                    .ImplementedBy<VolumeBitmapStoreTransmitter>()
                    .Named("VolumeBitmapStoreTransmitter")
                    .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                    .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "VssHandlerLogProvider"))
                    .LifeStyle.Singleton
            );
        }
    }
}
