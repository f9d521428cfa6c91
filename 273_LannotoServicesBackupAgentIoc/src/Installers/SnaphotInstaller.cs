/*
 * Registers the snapshot-tracking components as singletons: the CBT provider, the VSS tracker, the
 * volume bitmap manager and a volume bitmap store implemented by a transmitter class. Only the
 * store has explicit named dependencies. Windsor fills any constructor parameters of the others by
 * type.
 */
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Snapshot.Pelvevia;
using Lannoto.Providers.Snapshot.Operations;
using Lannoto.Providers.Snapshot.Store;
using Lannoto.Providers.Snapshot.VssTracker.Interfaces;
using Lannoto.Providers.Snapshot.VssTracker.Providers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class SnaphotInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ICbtProvider>().ImplementedBy<CbtProvider>().Named("CbtProvider").LifeStyle.Singleton);
            container.Register(Component.For<IVssTrackerProvider>().ImplementedBy<VssTrackerProvider>().Named("VssTrackerProvider").LifeStyle.Singleton);
            container.Register(Component.For<IVolumeBitmapManager>().ImplementedBy<VolumeBitmapManager>().Named("VolumeBitmapManager").LifeStyle.Singleton);
            // The store gets the agent custom-auth proxy helper, the connection manager and the
            // VSS handler log provider by name. These are the same three components that the
            // coordinated VSS handler and the snapshot queue in VssInstaller receive.
            container.Register(Component.For<IVolumeBitmapStore>().ImplementedBy<VolumeBitmapStoreTransmitter>().Named("VolumeBitmapStoreTransmitter")
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(Contracts.Interfaces.Proxy.IProxyHelper<Lannoto.Services.Agent.CustomAuth.Interface.IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(Contracts.Interfaces.Managers.IConnectionManager), "ConnectionManager"))
                .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "VssHandlerLogProvider"))
                .LifeStyle.Singleton);
        }
    }
}
