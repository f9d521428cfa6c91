/*
 * Builds the agent's logging: a log rotation provider and rotator, one BackupAgentTraceManager
 * singleton, nine named ILogProvider components each taken from that manager for one variety, and
 * the controller logger path builder. The log provider names registered here, such as
 * BackupAgentLogProvider and JobHandlerLogProvider, are the strings other installers pin their
 * ILogProvider dependencies to, so renaming one breaks those bindings at resolve time.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Common.Castle;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class LoggingInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The folder paths come from the profile folder provider, resolved by service type
            // when the singleton is first created. The caps are in megabytes: 2048 MB (2 GB) for
            // the parent log folder and 1024 MB (1 GB) for the archive, written as long literals
            // so they are boxed as long.
            container.Register(
                Component.For<Contracts.Interfaces.Logging.ILogRotationProvider>()
                    .ImplementedBy<LogRotationProvider>()
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "LogRotationProviderLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                    .DynamicParameters((k, d) => d["logRoot"] = k.Resolve<IProfileFolderProvider>().LogFolderParent)
                    .DynamicParameters((k, d) => d["archivePath"] = k.Resolve<IProfileFolderProvider>().LogArchiveFolder)
                    .DynamicParameters((k, d) => d["sizeLimitOfParentLogFolderInMb"] = 2048L)
                    .DynamicParameters((k, d) => d["sizeLimitOfLogArchiveFolderInMb"] = 1024L)
                    .Named("LogRotationProvider")
                    .LifeStyle.Singleton
                );

            // The rotator and the rotation provider share LogRotationProviderLogProvider.
            container.Register(
                Component.For<ILogRotator>()
                    .ImplementedBy<LogRotator>()
                    .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "LogRotationProviderLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(ILogRotationProvider), "LogRotationProvider"))
                    .Named("LogRotator")
                    .LifeStyle.Singleton
                );

            // The trace manager is registered under its own class, with no name or service
            // interface, and RegisterLogProvider resolves it by that class; suffix is the agent's
            // service name.
            container.Register(
                Component.For<BackupAgentTraceManager>()
                    .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                    .DependsOn(Dependency.OnValue("suffix", BackupAgentStartupHelper.BackupAgentServiceName))
                    .LifestyleSingleton(),
                RegisterLogProvider(BackupAgentTraceManager.Variety.Agent, "BackupAgentLogProvider"),
                RegisterLogProvider(BackupAgentTraceManager.Variety.LogRotator, "LogRotationProviderLogProvider"),
                RegisterLogProvider(BackupAgentTraceManager.Variety.JobHandler, "JobHandlerLogProvider"),
                RegisterLogProvider(BackupAgentTraceManager.Variety.JobScheduler, "JobSchedulerLogProvider"),
                RegisterLogProvider(BackupAgentTraceManager.Variety.VssHandler, "VssHandlerLogProvider"),
                RegisterLogProvider(BackupAgentTraceManager.Variety.Override, "OverrideLogProvider"),
                RegisterLogProvider(BackupAgentTraceManager.Variety.InstantBoot, "InstantBootLogProvider"),
                RegisterLogProvider(BackupAgentTraceManager.Variety.FileLevelRestore, "FileLevelRestoreLogProvider"),
                RegisterLogProvider(BackupAgentTraceManager.Variety.BackupAgentSetting, "BackupAgentSettingLogProvider"),
                Component.For<IControllerLoggerPathBuilder>()
                    .ImplementedBy<ControllerLoggerPathBuilder>()
                    .Named("ControllerLoggerPathBuilder")
                    .LifeStyle.Singleton
                );
        }

        /// <summary>
        /// Returns a registration whose factory method resolves the shared trace manager, asks it
        /// for one variety's provider, and attaches the manager as a release burden of the creation
        /// context, so releasing the log provider also releases the manager resolved for it.
        /// Passing true marks the instance as managed externally, so the container does not dispose
        /// it. No lifestyle is set, so Windsor's default singleton applies and each name yields one
        /// instance.
        /// </summary>
        private static IRegistration RegisterLogProvider(BackupAgentTraceManager.Variety variety, string logProviderComponentName)
        {
            return Component.For<ILogProvider>()
                .UsingFactoryMethod((kernel, _, creationContext) =>
                {
                    var manager = kernel.Resolve<BackupAgentTraceManager>();
                    var logProvider = manager.GetLogProvider(variety);
                    kernel.AttachReleaseBurden(creationContext, manager);
                    return logProvider;
                }, true)
                .Named(logProviderComponentName);
        }
    }
}
