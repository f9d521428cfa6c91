using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Security;

namespace Lannoto.EndPointBackup.Plugins.Manager.Ioc
{
    /// <summary>
    /// Registers the cryptography provider as a single shared instance under the name
    /// "CryptographyProvider". Other installers refer to it by that name.
    /// </summary>
    public class CryptographyInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component
                    .For<ICryptographyProvider>()
                    .Named("CryptographyProvider")
                    .ImplementedBy<CryptographyProvider>()
                    .LifeStyle.Singleton
            );
        }
    }
}
