/*
 * Registers the security and user-access singletons: a data protector, HashTools as the password
 * security service, and AllowedUsersManager.
 */
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Hashes;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class BaseInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<IDataProtector>()
                    .ImplementedBy<DataProtector>()
                    .Named("DataProtector")
                    .LifeStyle.Singleton
            );

            container.Register(
                Component.For<IPasswordSecurity>()
                    .ImplementedBy<HashTools>()
                    .Named("HashTools")
                    .LifeStyle.Singleton
            );

            // AllowedUsersManager is bound by name to the ProfileFolderProvider component, which
            // this installer does not register; resolving it fails if no component of that name
            // exists in the container.
            container.Register(Component.For<IAllowedUsersManager>()
                .ImplementedBy<AllowedUsersManager>()
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .Named("AllowedUsersManager")
                .LifeStyle.Singleton);
        }
    }
}
