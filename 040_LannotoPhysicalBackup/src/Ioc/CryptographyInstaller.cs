/*
 * Registers CryptographyProvider as a singleton ICryptographyProvider under the name
 * CryptographyProvider. The JSON web token and session installers look it up by that name, so
 * changing the name here breaks their wiring.
 */
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Providers.Security;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.PhysicalBackup.Ioc
{
    public class CryptographyInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component
                    .For<ICryptographyProvider>()
                    .Named("CryptographyProvider")
                    .ImplementedBy<CryptographyProvider>()
                    .LifeStyle.Singleton);
        }
    }
}
