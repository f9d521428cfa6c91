/*
 * Registers SessionProvider as a singleton ISessionProvider. Its ICryptographyProvider dependency
 * is overridden with the component named CryptographyProvider, and session.dat is passed as its
 * sessionFile argument, so one provider instance serves the whole application.
 */
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using Lannoto.PhysicalBackup.Session;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.PhysicalBackup.Ioc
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
                    .DynamicParameters((k, d) => d["sessionFile"] = "session.dat")
                    .LifeStyle.Singleton
            );
        }
    }
}
