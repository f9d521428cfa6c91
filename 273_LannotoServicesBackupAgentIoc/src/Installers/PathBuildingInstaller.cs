/*
 * Registers the branding and path-building services as singletons. The profile folder provider and
 * the backup path provider both receive the one shared brand manager by its component name.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.PathBuilders;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class PathBuildingInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IProductBrandManager>().ImplementedBy<ProductBrandManager>().Named("ProductBrandManager").LifeStyle.Singleton);
            container.Register(Component.For<IPathTimestampProvider>().ImplementedBy<PathTimestampProvider>().Named("PathTimestampProvider").LifeStyle.Singleton);
            // The serviceName argument is bound to the backup agent's service name, which is
            // evaluated once when Install runs, not on each resolve.
            container.Register(Component.For<IProfileFolderProvider>().ImplementedBy<ProfileFolderProvider>()
                .DependsOn(Dependency.OnComponent(typeof(IProductBrandManager), "ProductBrandManager"))
                .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                .Named("ProfileFolderProvider").LifeStyle.Singleton);
            // Registered under the name BackupPathProvider though its service is the V7 interface,
            // and the provider factory installer refers to it by that name.
            container.Register(Component.For<IBackupPathProviderV7>().ImplementedBy<BackupPathProviderV7>()
                .DependsOn(Dependency.OnComponent(typeof(IProductBrandManager), "ProductBrandManager"))
                .Named("BackupPathProvider").LifeStyle.Singleton);
        }
    }
}
