/*
 * Registers ConfigManager as a single shared Windsor component and calls its Initialise once when
 * the container creates it, so every resolver receives an already initialised instance.
 */
using Lannoto.Store.Services.Server.Config;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Store.Services.Server.IOC
{
    public class ConfigManagerInstaller : IWindsorInstaller
    {
    #region Implementation of IWindsorInstaller

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<ConfigManager>()
                    .LifestyleSingleton()
                    .OnCreate(
                        configManager => configManager.Initialise()
                ));
        }
        #endregion
    }
}
