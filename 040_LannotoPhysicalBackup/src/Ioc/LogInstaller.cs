/*
 * Registers LannotoLogger as the container's ILogger, a singleton shared by everything that
 * depends on it. Its componentName constructor argument is supplied as WebServerPlugin when it is
 * resolved.
 */
using Lannoto.PhysicalBackup.Common.Logging;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.PhysicalBackup.Ioc
{
    public class LogInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component
                    .For<ILogger>()
                    .ImplementedBy<LannotoLogger>()
                    .DynamicParameters((k, d) => d["componentName"] = "WebServerPlugin")
                    .LifeStyle.Singleton
            );
        }
    }
}
