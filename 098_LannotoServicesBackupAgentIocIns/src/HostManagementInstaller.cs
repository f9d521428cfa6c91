/*
 * Registers the host management components as singletons: SMB, Active Directory and Windows
 * service helpers, RCT utilities, the agent environment provider, the Windows connection provider,
 * and three host environment providers for local Hyper-V, remote Hyper-V and VMware. Dependencies
 * chain by name. For example, "LocalHyperVHostEnvironmentProvider" takes
 * "AgentEnvironmentProvider", which in turn takes "RctUtilities" and "SmbProvider" from this same
 * method. Windsor resolves names only when a component is built, so the order of the Register
 * calls here does not matter.
 */
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using System.Diagnostics;
using System.Reflection;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    /// <summary>
    /// System.Diagnostics and System.Reflection are imported only for the protocol version lookup
    /// in the connection provider registration.
    /// </summary>
    public class HostManagementInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Registered without overrides, so any constructor parameters are filled by type. Both
            // the agent environment provider below and the drive sharing component bind to the
            // name "SmbProvider".
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HostManagement.ISmbProvider>().ImplementedBy<Lannoto.Providers.HostManagement.SmbProvider>()
                .Named("SmbProvider")
                .LifeStyle.Singleton);

            // Logs through "BackupAgentLogProvider". The agent environment provider below takes
            // this instance through the name "RctUtilities".
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HyperV.IRctUtilities>().ImplementedBy<Lannoto.Providers.HyperV.Utilities.RctUtilities>()
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                            componentKeyOrType: "BackupAgentLogProvider")
                    )
                .Named("RctUtilities")
                .LifeStyle.Singleton);

            // Takes five named dependencies, two of them registered earlier in this method.
            // "DirectDriveProvider", "ProfileFolderProvider" and "BackupAgentLogProvider" come
            // from other registrations and must be present before this component is first
            // resolved.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HostManagement.IAgentEnvironmentProvider>().ImplementedBy<Lannoto.Providers.HostManagement.AgentEnvironmentProvider>()
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.PathBuilders.IProfileFolderProvider),
                            componentKeyOrType: "ProfileFolderProvider")
                    )
                .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.DriveManagement.IDriveProvider),
                                componentKeyOrType: "DirectDriveProvider")
                        )
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.HostManagement.ISmbProvider),
                            componentKeyOrType: "SmbProvider")
                    )
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.HyperV.IRctUtilities),
                            componentKeyOrType: "RctUtilities")
                    )
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                            componentKeyOrType: "BackupAgentLogProvider")
                    )
                .Named("AgentEnvironmentProvider")
                .LifeStyle.Singleton);

            // Takes credentials from "ServiceCredentialManagement", connection handling from
            // "ConnectionManager", paths from "ProfileFolderProvider", and a protocol version
            // string supplied at build time below.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HostManagement.IWindowsConnectionProvider>().ImplementedBy<Lannoto.Providers.HostManagement.WindowsConnectionProvider>()
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.PathBuilders.IProfileFolderProvider),
                            componentKeyOrType: "ProfileFolderProvider")
                    )
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                            componentKeyOrType: "BackupAgentLogProvider")
                    )
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.Managers.IConnectionManager),
                            componentKeyOrType: "ConnectionManager")
                    )
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(IServiceCredentialManagement),
                            componentKeyOrType: "ServiceCredentialManagement")
                    )
                .Named("WindowsConnectionProvider")
                .DynamicParameters((k, d) =>
                {
                    // Reads the file version resource of the assembly that contains this
                    // installer, from its file on disk. The value therefore follows that binary's
                    // file version stamp, not its assembly version. The key must match the
                    // constructor parameter name. As a singleton, this runs once per container.
                    d["protocolVersion"] = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                })
                .LifeStyle.Singleton);

            // Three components share the IHostEnvironmentProvider service, so callers should ask
            // by name. An unnamed resolve returns the first one registered, which is this local
            // Hyper-V provider. The operation controller manager binds to it explicitly by name.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HostManagement.IHostEnvironmentProvider>().ImplementedBy<Lannoto.Providers.HyperV.LocalHyperVHostEnvironmentProvider>()
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.HostManagement.IAgentEnvironmentProvider),
                            componentKeyOrType: "AgentEnvironmentProvider")
                    )
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                            componentKeyOrType: "BackupAgentLogProvider")
                    )
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.Managers.IConnectionManager),
                            componentKeyOrType: "ConnectionManager")
                    )
                .Named("LocalHyperVHostEnvironmentProvider")
                .LifeStyle.Singleton);

            // Only the logger is bound here. Any other constructor parameters of the remote
            // provider are filled by type.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HostManagement.IHostEnvironmentProvider>().ImplementedBy<Lannoto.Providers.HyperV.RemoteHyperVHostEnvironmentProvider>()
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                            componentKeyOrType: "BackupAgentLogProvider")
                    )
                .Named("RemoteHyperVHostEnvironmentProvider")
                .LifeStyle.Singleton);

            // Follows the same pattern as the remote Hyper-V provider, under the name
            // "VmwareHostEnvironmentProvider".
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HostManagement.IHostEnvironmentProvider>().ImplementedBy<Lannoto.Providers.Vmware.HostEnvironment.VmwareHostEnvironmentProvider>()
                .DependsOn(
                        Dependency.OnComponent(
                            dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                            componentKeyOrType: "BackupAgentLogProvider")
                    )
                .Named("VmwareHostEnvironmentProvider")
                .LifeStyle.Singleton);

            // Registered by service and name only, so Windsor fills any constructor parameters by
            // type.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HostManagement.IWindowsServiceProvider>().ImplementedBy<Lannoto.Providers.HostManagement.WindowsServiceProvider>()
                .Named("WindowsServiceProvider")
                .LifeStyle.Singleton);

            // The drive sharing component binds its IActiveDirectory parameter to this name.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HostManagement.IActiveDirectory>().ImplementedBy<Lannoto.Providers.HostManagement.ActiveDirectoryProvider>()
                .Named("ActiveDirectoryProvider")
                .LifeStyle.Singleton);
            }
    }
}
