/*
 * Registers drive management as two singletons with no pinned dependencies, so Windsor fills their
 * constructor parameters by type from whatever the container holds.
 */
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Providers.DriveManagement;

using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    /// <summary>
    /// Installs drive management related components
    /// </summary>
    public class DriveManagementInstaller : IWindsorInstaller
    {
        #region IWindsorInstaller Members

        /// <summary>
        /// Installs component
        /// </summary>
        /// <param name="container">The container to install the component</param>
        /// <param name="store">The configuration store</param>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // DirectDriveProvider is the IDriveProvider registered here. Where several components
            // serve IDriveProvider, Windsor hands the first one registered to consumers that
            // resolve by type.
            container.Register(Component.For<IDriveProvider>()
               .ImplementedBy<DirectDriveProvider>()
               .Named("DirectDriveProvider")
               .LifeStyle.Singleton);

            container.Register(Component.For<IBackupLocationPoolManager>()
               .ImplementedBy<BackupLocationPoolManager>()
               .Named("BackupLocationPoolManager")
               .LifeStyle.Singleton);
        }

        #endregion IWindsorInstaller Members
    }
}
