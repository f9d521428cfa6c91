/*
 * Registers the locator for restorable backup data as a singleton, binding its provider factory,
 * backup server provider factory and backup agent proxy helper to the components named here.
 */
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Services.BackupAgent.Interface;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class RestoreOperationInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Uses the non-generic Component.For(Type) form, which registers the same way as the
            // generic form. "ProviderFactory" must match the name given in the provider factory
            // installer, or the locator's dependency cannot be satisfied.
            container.Register(
                Component.For(typeof(IRestoreableBackupDataLocator))
                    .ImplementedBy(typeof(RestoreableBackupDataLocator))
                    .Named("RestoreableBackupDataLocator")
                    .DependsOn(Dependency.OnComponent(typeof(IProviderFactory), "ProviderFactory"))
                    .DependsOn(Dependency.OnComponent(typeof(IBackupServerProviderFactory), "BackupServerProviderFactory"))
                    .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IBackupAgentService>), "BackupAgentProxyHelper"))
                    .LifeStyle.Singleton
                );
        }
    }
}
