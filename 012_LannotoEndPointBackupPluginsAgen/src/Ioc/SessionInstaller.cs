/*
 * Registers a single session provider for the container, bound to the cryptography provider
 * registered as CryptographyProvider and given a session file name.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Lannoto.EndPointBackup.Session;
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.EndPointBackup.Plugins.Agent.Ioc
{
    public class SessionInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<ISessionProvider>().ImplementedBy<SessionProvider>()
                    .DependsOn(ServiceOverride.ForKey<ICryptographyProvider>().Eq("CryptographyProvider"))
                    .DynamicParameters((k, d) =>
                    {
                        // Passed by name to the sessionFile constructor parameter, and read only
                        // once because the provider is a singleton.
                        d["sessionFile"] = "session.dat";
                    })
                    .LifeStyle.Singleton);
        }
    }
}
