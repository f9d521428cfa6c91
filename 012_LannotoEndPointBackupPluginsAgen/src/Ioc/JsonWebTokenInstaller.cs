/*
 * Registers the token provider per scope, wired to the named cryptography provider, with its
 * encryption and signing keys taken from application settings.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.JsonWebToken;
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System.Configuration;

namespace Lannoto.EndPointBackup.Plugins.Agent.Ioc
{
    public class JsonWebTokenInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ITokenProvider>()
                .ImplementedBy<TokenProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ICryptographyProvider), "CryptographyProvider"))
                .DynamicParameters((k, d) =>
                {
                    // Dynamic parameters run on each resolve, so the keys are read again for every
                    // new scoped instance; a missing setting yields null.
                    d["encryptionKey"] = ConfigurationManager.AppSettings["JsonWebTokenEncryptionKey"];
                })
                .DynamicParameters((k, d) =>
                {
                    // Key names must match the constructor parameter names.
                    d["signingKey"] = ConfigurationManager.AppSettings["JsonWebTokenHashingKey"];
                })
                .LifestyleScoped(null));
        }
    }
}
