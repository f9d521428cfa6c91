/*
 * Registers the drive sharing component as a singleton named "DriveSharing" and ties each of its
 * nine service dependencies to one named component, so Windsor does not choose them by type. Other
 * registrations, such as the instant boot session provider, reach it through that name. Its
 * collaborators cover logging, direct drive access, backup path building in two interface
 * variants, the backup location pool, SMB, Active Directory, connection management and a proxy
 * helper for the agent custom auth service.
 */
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class DriveSharingInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Runs when this installer is passed to the container's Install. It only records
        /// registrations and builds no objects.
        /// </summary>
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Each Dependency.OnComponent overrides autowiring for one constructor parameter type.
            // The names are looked up only when "DriveSharing" is first resolved, so the
            // installers that register them can run in any order, as long as all have run by then.
            // The pairs cross their suffixes: IBackupPathProviderV7 binds to "BackupPathProvider"
            // and IBackupPathProvider binds to "BackupPathProviderV6". These must match the names
            // used at registration exactly.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.DriveSharing.IDriveSharing>().ImplementedBy<Lannoto.Management.DriveSharing.DriveSharing>()
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                                componentKeyOrType: "BackupAgentLogProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.DriveManagement.IDriveProvider),
                                componentKeyOrType: "DirectDriveProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.PathBuilders.IBackupPathProviderV7),
                                componentKeyOrType: "BackupPathProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.PathBuilders.IBackupPathProvider),
                                componentKeyOrType: "BackupPathProviderV6")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.DriveManagement.IBackupLocationPoolManager),
                                componentKeyOrType: "BackupLocationPoolManager")
                        )
                     .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.HostManagement.ISmbProvider),
                                componentKeyOrType: "SmbProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.HostManagement.IActiveDirectory),
                                componentKeyOrType: "ActiveDirectoryProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Managers.IConnectionManager),
                                componentKeyOrType: "ConnectionManager")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Proxy.IProxyHelper<Lannoto.Services.Agent.CustomAuth.Interface.IAgentCustomAuthService>),
                                componentKeyOrType: "AgentCustomAuthProxyHelper")
                        )
                    .Named("DriveSharing")
                    .LifeStyle.Singleton
                );
        }

    }
}
