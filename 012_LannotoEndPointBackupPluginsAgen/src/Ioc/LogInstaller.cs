/*
 * Registers one logger for the whole container, with its component name fixed to WebServerPlugin
 * through a dynamic constructor argument.
 */
using Lannoto.EndPointBackup.Common.Logging;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.EndPointBackup.Plugins.Agent.Ioc
{
    public class LogInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ILogger>().ImplementedBy<LannotoLogger>().DynamicParameters((k, d) =>
            {
                // Matched by name to the logger's constructor parameter.
                d["componentName"] = "WebServerPlugin";
            }).LifeStyle.Singleton);
        }
    }
}
