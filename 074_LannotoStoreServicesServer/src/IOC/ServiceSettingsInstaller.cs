/*
 * Registers AppConfigServiceSettings as the one singleton Windsor implementation of
 * IServiceSettings, so every component that depends on the settings interface shares the same
 * instance.
 */
using Lannoto.Store.Services.Server.Settings;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Store.Services.Server.IOC
{
    public class ServiceSettingsInstaller : IWindsorInstaller
    {
        #region Implementation of IWindsorInstaller

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IServiceSettings>().ImplementedBy<AppConfigServiceSettings>().LifestyleSingleton());
        }

        #endregion
    }
}
