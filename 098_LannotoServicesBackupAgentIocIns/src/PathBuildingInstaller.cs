/*
 * Registers the branding manager and the path providers built on it, all as singletons.
 * ProfileFolderProvider is the hub: the working folder provider here, and the log and override
 * providers in the other installers, depend on it. Dependencies across installers are bound by
 * component name, so the names given here are the strings other registrations must use.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.PathBuilders;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Services.BackupAgent.Ioc.Helpers;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class PathBuildingInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Has no overrides; most path providers below name it as a dependency, and the
            // licensing provider reads its public keys.
            container.Register(Component
                .For<IProductBrandManager>()
                .ImplementedBy<ProductBrandManager>()
                .Named("ProductBrandManager")
                .LifeStyle.Singleton);

            // Autowired by type; no registration in these installers refers to it by name.
            container.Register(Component
                .For<IPathTimestampProvider>()
                .ImplementedBy<PathTimestampProvider>()
                .Named("PathTimestampProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<IBackupAgentStartupPathProvider>()
                .ImplementedBy<BackupAgentStartupPathProvider>()
                .DependsOn(Dependency.OnComponent(typeof(IProductBrandManager), "ProductBrandManager"))
                .Named("BackupAgentStartupPathProvider")
                .LifeStyle.Singleton);

            // Gets the same serviceName value from BackupAgentStartupHelper as the job scheduler.
            // BackupAgentSettingProvider must be a registered component name by the time this
            // provider is resolved.
            container.Register(Component
                .For<IProfileFolderProvider>()
                .ImplementedBy<ProfileFolderProvider>()
                .DependsOn(Dependency.OnComponent(typeof(IProductBrandManager), "ProductBrandManager"))
                .DependsOn(Dependency.OnComponent(typeof(IBackupAgentSettingProvider), "BackupAgentSettingProvider"))
                .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                .Named("ProfileFolderProvider")
                .LifeStyle.Singleton);
            
            // The component names do not follow the type names: IBackupPathProviderV7 is
            // registered as BackupPathProvider and IBackupPathProvider as BackupPathProviderV6.
            // Name-based DependsOn lookups must use these exact strings.
            container.Register(Component
                .For<IBackupPathProviderV7>()
                .ImplementedBy<BackupPathProviderV7>()
                .DependsOn(Dependency.OnComponent(typeof(IProductBrandManager), "ProductBrandManager"))
                .Named("BackupPathProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<IBackupPathProvider>()
                .ImplementedBy<BackupPathProvider>()
                .DependsOn(Dependency.OnComponent(typeof(IProductBrandManager), "ProductBrandManager"))
                .Named("BackupPathProviderV6")
                .LifeStyle.Singleton);

            // Builds on ProfileFolderProvider, so resolving it also creates that singleton if it
            // does not exist yet.
            container.Register(Component
                .For<IWorkingFolderBasePathProvider>()
                .ImplementedBy<WorkingFolderBasePathProvider>()
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .Named("WorkingFolderBasePathProvider")
                .LifeStyle.Singleton);
        }
    }
}
