/*
 * Registers the backup agent's provider factory with the Windsor container. Each of its
 * constructor dependencies is wired to a specific named component rather than to whatever
 * component Windsor would pick by type. The factory is a singleton, so all components that ask for
 * it share one instance, built on first resolution. That includes the ones the restore and VSS
 * installers bind to "ProviderFactory".
 */
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Factories;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System.Diagnostics;
using System.Reflection;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ProviderFactoryInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Only records the component model in the container; no instance of the factory or its
        /// dependencies is created during installation.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Each DependsOn pins one dependency of the given service type to the component with
            // that exact name. Names are looked up when the factory is first resolved, not here,
            // so other installers may register them in any order. If a name has no matching
            // registration, resolution cannot satisfy that dependency.
            container.Register(
                Component.For<IProviderFactory>()
                    .ImplementedBy<BackupAgentProviderFactory>()
                    .Named("ProviderFactory")
                    .DependsOn(Dependency.OnComponent(typeof(ICallbackProvider), "CallbackProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IDataProtector), "DataProtector"))
                    .DependsOn(Dependency.OnComponent(typeof(IPasswordSecurity), "HashTools"))
                    .DependsOn(Dependency.OnComponent(typeof(IProductBrandManager), "ProductBrandManager"))
                    .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IPathTimestampProvider), "PathTimestampProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IDriveProvider), "DirectDriveProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(ISmbProvider), "SmbProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IAgentEnvironmentProvider), "AgentEnvironmentProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IWindowsServiceProvider), "WindowsServiceProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IAllowedUsersManager), "AllowedUsersManager"))
                    .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                    .DependsOn(Dependency.OnComponent(typeof(IBackupPathProviderV7), "BackupPathProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IBackupPathProvider), "BackupPathProviderV6"))
                    .DependsOn(Dependency.OnComponent(typeof(IBackupLocationPoolManager), "BackupLocationPoolManager"))
                    .DependsOn(Dependency.OnComponent(typeof(IEmailProvider), "EmailProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IErrorReportProvider), "ErrorReportProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IActiveDirectory), "ActiveDirectoryProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IVssMetadataProvider), "VssMetadataProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IHyperVRestoreConfigParser), "HyperVRestoreConfigParser"))
                    .DependsOn(Dependency.OnComponent(typeof(ILicensing), "LicensingProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IRotationManager), "RotationManager"))
                    .DependsOn(Dependency.OnComponent(typeof(IBackupServerProviderFactory), "BackupServerProviderFactory"))
                    .DynamicParameters((k, d) =>
                    {
                        // Supplies, at resolve time, the argument named productVersion.
                        // GetExecutingAssembly returns the assembly this installer is compiled
                        // into, so the value is that file's FileVersion, which can be null when
                        // the file has no version resource. Because the component is a singleton,
                        // only the value present when the instance is first built reaches the
                        // constructor.
                        d["productVersion"] = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                    })
                    .LifeStyle.Singleton
            );
        }
    }
}
