/*
 * Registers GfsPolicy as the transient IRetentionPolicy and a container-generated
 * IRetentionPolicyFactory singleton. The factory has no implementation class, and its proxy
 * resolves retention policies from the container on each call. With GfsPolicy as the only policy
 * this installer registers, each call yields a new GfsPolicy.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention;
using Lannoto.Providers.Deduplication.Providers;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class RetentionPolicyInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<IRetentionPolicy>()
                    .ImplementedBy<GfsPolicy>()
                    .Named("GfsPolicy")
                    .LifeStyle.Transient
            );

            container.Register(
                Component.For<IRetentionPolicyFactory>()
                    .AsFactory()
                    .Named("RetentionPolicyFactory")
                    .LifeStyle.Singleton
            );
        }
    }
}
