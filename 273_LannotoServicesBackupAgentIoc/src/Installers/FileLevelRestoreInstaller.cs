/*
 * Registers the local file-level restore provider as a named singleton. It receives the component
 * named ProviderFactory and writes to the log provider named FileLevelRestoreLogProvider.
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.FileLevelRestore;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class FileLevelRestoreInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The service is IFileLevelRestoreProvider, but the component is named after the local
            // implementation, so a consumer asking for this one by name must use
            // LocalFileLevelRestoreProvider.
            container.Register(Component.For<IFileLevelRestoreProvider>().ImplementedBy<LocalFileLevelRestoreProvider>()
                .DependsOn(Dependency.OnComponent(typeof(IProviderFactory), "ProviderFactory"))
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "FileLevelRestoreLogProvider"))
                .Named("LocalFileLevelRestoreProvider")
                .LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
