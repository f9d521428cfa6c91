/*
 * Registers the agent's provider factory as a singleton that gathers most of the agent's services.
 * Each service is bound to a constructor parameter by the name of a component that this or another
 * installer registers. Windsor resolves these bindings lazily, so a name with no matching
 * component surfaces when the factory is first resolved, not when Install runs. Creating the
 * factory then pulls in every one of those named singletons.
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Factories;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ProviderFactoryInstaller: IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Each type-keyed DependsOn selects one named component for a constructor parameter of
            // that service type, overriding Windsor's default of taking the first registered
            // implementation. The defaultLogger and instantBootLogger bindings are keyed by
            // parameter name instead, so two parameters can take different components even if they
            // share a type. Both forms need the name to match a registered component exactly.
            container.Register(Component.For<IProviderFactory>().ImplementedBy<BackupAgentProviderFactory>().Named("ProviderFactory")
                .DependsOn(Dependency.OnComponent(typeof(ICallbackProvider), "CallbackProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Security.IDataProtector), "DataProtector"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Security.IPasswordSecurity), "HashTools"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Branding.IProductBrandManager), "ProductBrandManager"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IPathTimestampProvider), "PathTimestampProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.DriveManagement.IDriveProvider), "DirectDriveProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HostManagement.ISmbProvider), "SmbProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HostManagement.IAgentEnvironmentProvider), "AgentEnvironmentProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HostManagement.IWindowsServiceProvider), "WindowsServiceProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Security.IAllowedUsersManager), "AllowedUsersManager"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Managers.IConnectionManager), "ConnectionManager"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.PathBuilders.IBackupPathProviderV7), "BackupPathProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.DriveManagement.IBackupLocationPoolManager), "BackupLocationPoolManager"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Notifications.IEmailProvider), "EmailProvider"))
                .DependsOn(Dependency.OnComponent("defaultLogger", "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent("instantBootLogger", "FileLevelRestoreLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.ErrorReport.IErrorReportProvider), "ErrorReportProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HostManagement.IActiveDirectory), "ActiveDirectoryProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.VSS.IVssMetadataProvider), "VssMetadataProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HyperV.IHyperVRestoreConfigParser), "HyperVRestoreConfigParser"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Licensing.ILicensing), "LicensingProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IRotationManager), "RotationManager"))
                .DynamicParameters((k, d) =>
                {
                    // GetExecutingAssembly yields the assembly containing this lambda, so
                    // productVersion is the file version string of this installer's assembly. That
                    // string is null when the file has no version resource. For a singleton, only
                    // the value supplied at creation is used.
                    d["productVersion"] = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                })
                .LifeStyle.Singleton);
        }
    }
}
