/*
 * Registers the cryptography provider as a singleton named CryptographyProvider; the token and
 * session installers select it by that name, so renaming it breaks both.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
namespace Lannoto.EndPointBackup.Plugins.Agent.Ioc
{
    public class CryptographyInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ICryptographyProvider>().Named("CryptographyProvider").ImplementedBy<Providers.Security.CryptographyProvider>().LifeStyle.Singleton);
        }
    }
}
