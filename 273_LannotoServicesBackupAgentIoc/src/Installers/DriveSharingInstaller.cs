/*
 * Registers DriveSharing as a singleton that combines drive, path, pool, SMB, Active Directory,
 * connection and custom-auth proxy services. Each of its eight dependencies is pinned to a named
 * component, so registering another implementation of any of these interfaces cannot change what
 * this class receives.
 */
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Management.DriveSharing;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Managers;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class DriveSharingInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // DirectDriveProvider, BackupLocationPoolManager and ConnectionManager match names
            // registered by the installers above. Renaming either side does not fail when the
            // container is configured; it fails when DriveSharing is first resolved.
            container.Register(Component.For<IDriveSharing>().ImplementedBy<DriveSharing>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IDriveProvider), "DirectDriveProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IBackupPathProviderV7), "BackupPathProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IBackupLocationPoolManager), "BackupLocationPoolManager"))
                .DependsOn(Dependency.OnComponent(typeof(ISmbProvider), "SmbProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IActiveDirectory), "ActiveDirectoryProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager),
                    "ConnectionManager"))
                .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                .Named("DriveSharing").LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
