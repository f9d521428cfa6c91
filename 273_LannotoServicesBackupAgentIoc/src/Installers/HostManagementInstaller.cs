/*
 * Registers the backup agent's host-facing providers with the Windsor container, each as a named
 * singleton that is built once on first resolve and then shared. Components pin their constructor
 * dependencies to other components by name. These names must therefore match exactly what other
 * installers register and look up, and an unmatched name fails only when the dependent component
 * is resolved.
 */
using Lannoto.Common.Castle;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.Vmware.HostEnvironment;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class HostManagementInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // SmbProvider pins no dependencies; AgentEnvironmentProvider below receives it under
            // the name given here.
            container.Register(
              Component.For<ISmbProvider>().ImplementedBy<SmbProvider>().Named("SmbProvider").LifeStyle.Singleton
            );

            // RctUtilities logs through BackupAgentLogProvider, which the logging installer
            // registers, and is handed by name into AgentEnvironmentProvider.
            container.Register(
              Component.For<IRctUtilities>()
                  .ImplementedBy<RctUtilities>()
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                  .Named("RctUtilities")
                  .LifeStyle.Singleton
                );

            // AgentEnvironmentProvider pulls together six named components, two of them from this
            // installer. Because all of them are singletons, the first resolve creates whichever
            // are not yet built, and later resolves reuse them. The local Hyper-V host provider
            // depends on it by name.
            container.Register(
              Component.For<IAgentEnvironmentProvider>()
                  .ImplementedBy<AgentEnvironmentProvider>()
                  .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(IDriveProvider), "DirectDriveProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(ISmbProvider), "SmbProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(IRctUtilities), "RctUtilities"))
                  .DependsOn(Dependency.OnComponent(typeof(IBackupLocationPoolManager), "BackupLocationPoolManager"))
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                  .Named("AgentEnvironmentProvider")
                  .LifeStyle.Singleton
            );

            // protocolVersion is computed when the singleton is first created, from the file
            // version of the assembly holding this installer code, because GetExecutingAssembly
            // returns the assembly whose code is running. The value is a string and can be null if
            // the file has no version resource. The licensing installer resolves this provider by
            // type to read the agent id.
            container.Register(
              Component.For<IWindowsConnectionProvider>()
                  .ImplementedBy<WindowsConnectionProvider>()
                  .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                  .DependsOn(Dependency.OnComponent(typeof(Lannoto.Contracts.Interfaces.CredentialManagement.IServiceCredentialManagement), "ServiceCredentialManagement"))
                  .Named("WindowsConnectionProvider")
                  .DynamicParameters((k, d) => d["protocolVersion"] = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion)
                  .LifeStyle.Singleton
            );

            // Three components expose IHostEnvironmentProvider, so consumers pick one by name; the
            // job installer binds OperationControllerManager to this local Hyper-V one.
            container.Register(
                Component.For<IHostEnvironmentProvider>()
                  .ImplementedBy<LocalHyperVHostEnvironmentProvider>()
                  .DependsOn(Dependency.OnComponent(typeof(IAgentEnvironmentProvider), "AgentEnvironmentProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                  .Named("LocalHyperVHostEnvironmentProvider")
                  .LifeStyle.Singleton
            );

            // The remote Hyper-V and VMware variants pin only the log provider and differ from the
            // local one in implementation and name.
            container.Register(
                Component.For<IHostEnvironmentProvider>()
                  .ImplementedBy<RemoteHyperVHostEnvironmentProvider>()
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                  .Named("RemoteHyperVHostEnvironmentProvider")
                  .LifeStyle.Singleton
            );

            container.Register(
                Component.For<IHostEnvironmentProvider>()
                  .ImplementedBy<VmwareHostEnvironmentProvider>()
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                  .Named("VmwareHostEnvironmentProvider")
                  .LifeStyle.Singleton
            );
            
            // WindowsServiceProvider and ActiveDirectoryProvider pin nothing, so any constructor
            // parameters they have are filled by the container's defaults for those types.
            container.Register(
              Component.For<IWindowsServiceProvider>()
                  .ImplementedBy<WindowsServiceProvider>()
                  .Named("WindowsServiceProvider")
                  .LifeStyle.Singleton
            );

            container.Register(
              Component.For<IActiveDirectory>()
                  .ImplementedBy<ActiveDirectoryProvider>()
                  .Named("ActiveDirectoryProvider")
                  .LifeStyle.Singleton
            );
        }
    }
}
