/*
 * Registers the session provider as a singleton. Its cryptography dependency is pinned to the
 * named provider, and its sessionFile constructor argument is set to a fixed file name.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.EndPointBackup.Contracts.Data.Session;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Session;

namespace Lannoto.EndPointBackup.Plugins.Manager.Ioc
{
    public class SessionInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component
                    .For<ISessionProvider>()
                    .ImplementedBy<SessionProvider>()
                    .DependsOn(ServiceOverride.ForKey<ICryptographyProvider>().Eq("CryptographyProvider"))
                    .DynamicParameters((k, d) =>
                    {
                        // Passed by parameter name. Because the provider is a singleton, all
                        // requests share this one session file setting.
                        d["sessionFile"] = "session.dat";
                    })
                    .LifeStyle.Singleton
            );
        }
    }
}
