/*
 * Registers the error report provider as a singleton named "ErrorReportProvider". Its logger is
 * bound to "BackupAgentLogProvider" and its profile folder source to "ProfileFolderProvider".
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ErrorReporterInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Both named components are looked up when the provider is first resolved, not at this
            // call. The installers that register them may therefore run before or after this one.
            container.Register(
               Component.For<Lannoto.Contracts.Interfaces.ErrorReport.IErrorReportProvider>().ImplementedBy<Lannoto.Providers.ErrorReport.ErrorReportProvider>().Named("ErrorReportProvider")
                .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                                componentKeyOrType: "BackupAgentLogProvider")
                        )
                .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.PathBuilders.IProfileFolderProvider),
                                componentKeyOrType: "ProfileFolderProvider")
                        )
                .LifeStyle.Singleton);
        }
    }
}
