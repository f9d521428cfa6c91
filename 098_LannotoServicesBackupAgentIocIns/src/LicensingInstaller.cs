/*
 * Registers the licensing provider as a named singleton whose public keys, testing flag and agent
 * id come from other components when the instance is built.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Providers.Licensing;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class LicensingInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Each DynamicParameters lambda runs when Windsor builds the instance, which for a
            // singleton happens only on the first resolve. The keys, the agent id and the result
            // of FileExists() on the staging override are therefore read once and fixed for the
            // container's lifetime. An exception in any lambda surfaces as a failure to resolve
            // ILicensing.
            container.Register(Component
                .For<ILicensing>()
                .ImplementedBy<Licensing>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .DynamicParameters((k, d) => d["perpetualLicensePublicKey"] = k.Resolve<IProductBrandManager>().PerpetualLicensePublicKey)
                .DynamicParameters((k, d) => d["subscriptionLicensePublicKey"] = k.Resolve<IProductBrandManager>().SubscriptionLicensePublicKey)
                .DynamicParameters((k, d) => d["testing"] = k.Resolve<IOverrideProvider>().GetOverrides().ApPortalStagingOverride.FileExists())
                .DynamicParameters((k, d) => d["agentId"] = k.Resolve<IWindowsConnectionProvider>().GetAgentId())
                .Named("LicensingProvider")
                .LifeStyle.Singleton);
        }
    }
}
