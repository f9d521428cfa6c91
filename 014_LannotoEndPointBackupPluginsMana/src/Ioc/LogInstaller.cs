/*
 * Registers one shared logger whose constructor receives the component name "WebServerPlugin".
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Common.Logging;

namespace Lannoto.EndPointBackup.Plugins.Manager.Ioc
{
    public class LogInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component
                    .For<ILogger>()
                    .ImplementedBy<LannotoLogger>()
                    .DynamicParameters((k, d) =>
                    {
                        // The dictionary key must equal the LannotoLogger constructor parameter
                        // name. As a singleton, the logger is created and named only once.
                        d["componentName"] = "WebServerPlugin";
                    })
                    .LifeStyle.Singleton
            );
        }
    }
}
