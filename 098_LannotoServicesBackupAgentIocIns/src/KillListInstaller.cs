/*
 * Registers the kill list service client and its factory under fixed component names.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Providers.Deduplication.Providers.KillList;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class KillListInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Transient, so Windsor builds a new client on each resolve.
            container.Register(
                Component.For<IKillListService>()
                    .ImplementedBy<KillListServiceClient>()
                    .Named("KillListServiceClient")
                    .LifeStyle.Transient);

            // Singleton, so one factory instance is shared by every component that depends on it.
            container.Register(
                Component.For<IKillListServiceFactory>()
                    .ImplementedBy<KillListServiceFactory>()
                    .Named("KillListServiceFactory")
                    .LifeStyle.Singleton);
        }
    }
}
