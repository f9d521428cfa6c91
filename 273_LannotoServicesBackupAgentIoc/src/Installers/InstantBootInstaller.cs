/*
 * Registers the instant boot session provider as a named singleton, pinning its provider factory,
 * drive sharing and logging dependencies to components registered by name.
 */
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.InstantBoot;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class InstantBootInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // It logs through InstantBootLogProvider, which the logging installer takes from the
            // trace manager's InstantBoot variety; OperationControllerManager in the job installer
            // receives this singleton by name.
            container.Register(
              Component.For<IInstantBootSessionProvider>()
                  .ImplementedBy<InstantBootSessionProvider>()
                  .DependsOn(Dependency.OnComponent(typeof(Lannoto.Contracts.Interfaces.IProviderFactory), "ProviderFactory"))
                  .DependsOn(Dependency.OnComponent(typeof(IDriveSharing), "DriveSharing"))
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "InstantBootLogProvider"))
                  .Named("InstantBootSessionProvider")
                  .LifeStyle.Singleton
            );
        }
    }
}
