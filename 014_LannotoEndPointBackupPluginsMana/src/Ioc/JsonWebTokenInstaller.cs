/*
 * Registers the token provider with a fixed reference to the named cryptography provider. It also
 * passes two keys from the application settings, matched to TokenProvider constructor parameters
 * by name.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System.Configuration;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.JsonWebToken;

namespace Lannoto.EndPointBackup.Plugins.Manager.Ioc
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
                    .DynamicParameters((k, d) =>
                    {
                        // Dynamic parameters run each time a TokenProvider is resolved, which here
                        // means once per request scope. A missing setting passes null.
                        d["encryptionKey"] = ConfigurationManager.AppSettings["JsonWebTokenEncryptionKey"];
                    })
                    .DynamicParameters((k, d) =>
                    {
                        d["signingKey"] = ConfigurationManager.AppSettings["JsonWebTokenHashingKey"];
                    })
                    .LifestyleScoped()
            );
        }
    }
}
