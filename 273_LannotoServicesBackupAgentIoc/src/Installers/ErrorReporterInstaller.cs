/*
 * Registers the error report provider as a singleton whose log and profile folder dependencies are
 * pinned to the components named BackupAgentLogProvider and ProfileFolderProvider. As a singleton,
 * it is built once on first resolution, and the same instance, with the same dependencies, serves
 * every later request.
 */
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.ErrorReport;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ErrorReporterInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IErrorReportProvider>().ImplementedBy<ErrorReportProvider>()
                .Named("ErrorReportProvider")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
