/*
 * Registers the Hyper-V restore configuration parser as one shared instance named
 * "HyperVRestoreConfigParser", with no explicit dependency bindings.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class HyperVInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Any constructor parameters are filled by service type.
            container.Register(
               Component.For<Lannoto.Contracts.Interfaces.HyperV.IHyperVRestoreConfigParser>().ImplementedBy<Providers.HyperV.HyperVConfigParser.HyperVRestoreConfigParser>()
               .Named("HyperVRestoreConfigParser")
               .LifeStyle.Singleton);
        }
    }
}
