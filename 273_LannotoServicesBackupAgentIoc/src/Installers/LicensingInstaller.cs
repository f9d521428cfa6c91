/*
 * Registers the licensing provider as the singleton LicensingProvider, whose constructor values
 * are computed when it is first created rather than at registration.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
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
            // Each DynamicParameters lambda resolves its source by service type from the kernel.
            // The two public keys come from the brand manager, testing is whatever
            // ApPortalStagingOverride.FileExists() returns, and agentId comes from
            // IWindowsConnectionProvider, so creating licensing also creates that connection
            // provider and the components it needs.
            container.Register(
                Component.For<ILicensing>()
                    .ImplementedBy<Licensing>()
                    .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "BackupAgentLogProvider"))
                    .DynamicParameters((k, d) => d["perpetualLicensePublicKey"] = k.Resolve<IProductBrandManager>().PerpetualLicensePublicKey)
                    .DynamicParameters((k, d) => d["subscriptionLicensePublicKey"] = k.Resolve<IProductBrandManager>().SubscriptionLicensePublicKey)
                    .DynamicParameters((k, d) => d["testing"] = k.Resolve<IOverrideProvider>().GetOverrides().ApPortalStagingOverride.FileExists())
                    .DynamicParameters((k, d) => d["agentId"] = k.Resolve<IWindowsConnectionProvider>().GetAgentId())
                    .Named("LicensingProvider")
                    .LifeStyle.Singleton

                );
        }
    }
}
