/*
 * Registers the direct drive provider and the backup location pool manager as named singletons.
 * Neither has an explicit override, so Windsor fills their constructor dependencies with the
 * default component for each service type.
 */
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.DriveManagement;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class DriveManagementInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // DriveSharing injects this provider under the name DirectDriveProvider, so the name
            // must stay as it is.
            container.Register(
                Component.For<IDriveProvider>().ImplementedBy<DirectDriveProvider>().Named("DirectDriveProvider")
                    .LifeStyle.Singleton);

            container.Register(Component.For<IBackupLocationPoolManager>().ImplementedBy<BackupLocationPoolManager>()
                .Named("BackupLocationPoolManager").LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
