/*
 * Sets up the logging graph: one transient LogProvider, a typed factory that creates log providers
 * for a given path, a set of named singleton log providers each tied to one log file, and the log
 * rotation pair that writes through one of those providers. Components in the other installers
 * choose a log file by asking for ILogProvider under one of these names. Each named provider calls
 * the factory once, on its first resolution, so its path is fixed from then on.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class LoggingInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // This is the first ILogProvider registration in this installer. In Windsor the first
            // registration becomes the default when ILogProvider is resolved without a name,
            // unless an earlier one exists. It is transient, so each resolve is a new instance.
            container.Register(
                Component.For<ILogProvider>()
                    .ImplementedBy<LogProvider>()
                    .Named("LogProvider")
                    .LifeStyle.Transient);

            // AsFactory has Windsor generate the implementation, which needs the typed factory
            // facility on the container first. CreateLogProvider resolves ILogProvider by its
            // return type and passes the path as an argument matched by parameter name, so it
            // yields a new instance of the default log provider for that path.
            container.Register(
                Component.For<ILogProviderFactory>()
                .AsFactory()
                .Named("LogProviderFactory")
                .LifeStyle.Singleton);

            // The factory lambda resolves ILogProviderFactory and the path provider by type from
            // the kernel, so it gets the default registration of each rather than reading the
            // DependsOn names. Unlike the rest, this one takes its path from the startup path
            // provider instead of the profile folder provider.
            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IBackupAgentStartupPathProvider), "BackupAgentStartupPathProvider"))
                .UsingFactoryMethod((k, d) =>
                    k.Resolve<ILogProviderFactory>()
                        .CreateLogProvider(k.Resolve<IBackupAgentStartupPathProvider>().BackupAgentStartupLogPath))
                .Named("BackupAgentSettingLogProvider")
                .LifeStyle.Singleton);

            // The singletons from here on differ only in which IProfileFolderProvider property
            // supplies the file path. The component name is the key other registrations use, for
            // example BackupAgentLogProvider in the licensing and email installers.
            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().BackupAgentLog))
                .Named("BackupAgentLogProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().BackupAgentMaintenanceLog))
                .Named("MaintenanceLogProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().LogRotationLog))
                .Named("LogRotationProviderLogProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().JobHandlerLog))
                .Named("JobHandlerLogProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().JobSchedulerLog))
                .Named("JobSchedulerLogProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().BackupAgentVssHandlerLog))
                .Named("VssHandlerLogProvider")
                .LifeStyle.Singleton);

            // This registration and the next two declare no ProfileFolderProvider dependency. The
            // lambda still resolves IProfileFolderProvider by type, so that service must be
            // registered before this provider is first resolved.
            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().OverridesLog))
                .Named("OverrideLogProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().BackupAgentFileLevelRestoreLogPath))
                .Named("FileLevelRestoreLogProvider")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<ILogProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProviderFactory), "LogProviderFactory"))
                .UsingFactoryMethod((k, d) => k.Resolve<ILogProviderFactory>()
                    .CreateLogProvider(k.Resolve<IProfileFolderProvider>().BackupAgentInstantBootLogProvider))
                .Named("InstantBootLogProvider")
                .LifeStyle.Singleton);

            // Dynamic parameters are matched by constructor parameter name and evaluated once
            // because the component is a singleton. The L suffix boxes the limits as long: 2048
            // under the parent log folder key and 1024 under the archive key. Both folder paths
            // are read from the profile folder provider at that moment.
            container.Register(Component
                .For<ILogRotationProvider>()
                .ImplementedBy<LogRotationProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "LogRotationProviderLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .DynamicParameters((k, d) => d["logRoot"] = k.Resolve<IProfileFolderProvider>().LogFolderParent)
                .DynamicParameters((k, d) => d["archivePath"] = k.Resolve<IProfileFolderProvider>().LogArchiveFolder)
                .DynamicParameters((k, d) => d["sizeLimitOfParentLogFolderInMb"] = 2048L)
                .DynamicParameters((k, d) => d["sizeLimitOfLogArchiveFolderInMb"] = 1024L)
                .Named("LogRotationProvider")
                .LifeStyle.Singleton);

            // Receives the same LogRotationProviderLogProvider singleton as the rotation provider,
            // so both write to one log instance.
            container.Register(Component
                .For<ILogRotator>()
                .ImplementedBy<LogRotator>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "LogRotationProviderLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(ILogRotationProvider), "LogRotationProvider"))
                .Named("LogRotator")
                .LifeStyle.Singleton);

            // Has no dependency overrides, so Windsor fills any constructor arguments by type.
            container.Register(
                Component.For<IControllerLoggerPathBuilder>()
                    .ImplementedBy<ControllerLoggerPathBuilder>()
                    .Named("ControllerLoggerPathBuilder")
                    .LifeStyle.Singleton);
        }
    }
}
