/*
 * Registers three security singletons in the Windsor container: a data protector, a password
 * hashing service and an allowed-users manager. Only the allowed-users manager has an explicit
 * dependency, and it is pinned to the component named ProfileFolderProvider.
 */
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts.Interfaces.Security;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class BaseInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IDataProtector>().ImplementedBy<DataProtector>().Named("DataProtector")
                .LifeStyle.Singleton);

            container.Register(Component.For<IPasswordSecurity>().ImplementedBy<HashTools>().Named("HashTools")
                .LifeStyle.Singleton);

            // The name override makes Windsor inject that exact component instead of the default
            // IProfileFolderProvider. If no component carries that name, resolving this manager
            // fails.
            container.Register(Component.For<IAllowedUsersManager>().ImplementedBy<AllowedUsersManager>()
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .Named("AllowedUsersManager").LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
