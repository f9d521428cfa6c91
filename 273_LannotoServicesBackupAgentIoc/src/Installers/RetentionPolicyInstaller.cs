/*
 * Registers retention policies with a Castle Windsor container: a transient cutoff-and-GFS policy
 * named "GfsPolicy" and a singleton typed factory that Windsor implements for handing out
 * policies.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention;
using Lannoto.Providers.Deduplication.Providers;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class RetentionPolicyInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Transient, so each resolution creates a fresh policy instance.
            container.Register(
                Component.For<IRetentionPolicy>().ImplementedBy<CutoffAndGfsRetentionPolicy>().Named("GfsPolicy")
                    .LifeStyle.Transient);

            // AsFactory has Windsor generate the factory implementation itself.
            container.Register(
                Component.For<IRetentionPolicyFactory>().Named("RetentionPolicyFactory").AsFactory()
                    .LifeStyle.Singleton);
        }
    }
}
