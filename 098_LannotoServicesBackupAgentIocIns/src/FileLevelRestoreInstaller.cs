/*
 * Registers the local file level restore provider as a singleton named
 * "LocalFileLevelRestoreProvider". It is wired to the shared "ProviderFactory" and to its own
 * logger, "FileLevelRestoreLogProvider", rather than the general backup agent log.
 */
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class FileLevelRestoreInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Because the lifestyle is singleton, every consumer receives the same provider
            // instance, holding one provider factory and one logger.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.FileLevelRestore.IFileLevelRestoreProvider>().ImplementedBy<Lannoto.Providers.FileLevelRestore.LocalFileLevelRestoreProvider>()
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.IProviderFactory),
                                componentKeyOrType: "ProviderFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                                componentKeyOrType: "FileLevelRestoreLogProvider")
                        )
                    .Named("LocalFileLevelRestoreProvider")
                    .LifeStyle.Singleton
                );
        }
    }
}
