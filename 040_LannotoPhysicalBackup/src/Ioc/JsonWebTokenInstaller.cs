/*
 * Registers TokenProvider as a scoped ITokenProvider wired to the component named
 * CryptographyProvider. Its encryptionKey and signingKey constructor arguments come from the
 * JsonWebTokenEncryptionKey and JsonWebTokenHashingKey app settings, which are read each time the
 * component is resolved. A missing setting yields null.
 */
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.JsonWebToken;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System.Configuration;

namespace Lannoto.PhysicalBackup.Ioc
{
    public class JsonWebTokenInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component
                    .For<ITokenProvider>()
                    .ImplementedBy<TokenProvider>()
                    .DependsOn(Dependency.OnComponent(typeof(ICryptographyProvider), "CryptographyProvider"))
                    .DynamicParameters((k, d) => d["encryptionKey"] = ConfigurationManager.AppSettings["JsonWebTokenEncryptionKey"])
                    .DynamicParameters((k, d) => d["signingKey"] = ConfigurationManager.AppSettings["JsonWebTokenHashingKey"]).LifestyleScoped()
            );
        }
    }
}
