/*
 * Registers the instant boot session provider as a singleton. It works through the shared
 * "ProviderFactory", the "DriveSharing" component and a dedicated "InstantBootLogProvider" logger.
 */
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class InstantBootInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // This singleton holds the singleton drive sharing component, so both live as long as
            // the container. The operation controller manager receives this same instance through
            // the name "InstantBootSessionProvider", and so every job worker reaches it through
            // that manager.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.InstantBoot.IInstantBootSessionProvider>().ImplementedBy<Lannoto.Providers.InstantBoot.InstantBootSessionProvider>()
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.IProviderFactory),
                                componentKeyOrType: "ProviderFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.DriveSharing.IDriveSharing),
                                componentKeyOrType: "DriveSharing")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                                componentKeyOrType: "InstantBootLogProvider")
                        )
                    .Named("InstantBootSessionProvider")
                    .LifeStyle.Singleton
                );
        }
    }
}
