/*
 * Registers the Hyper-V restore configuration parser as a singleton named
 * HyperVRestoreConfigParser with no pinned dependencies, so every resolve by that name returns one
 * shared instance.
 */
using Lannoto.Common.Castle;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Providers.HyperV.HyperVConfigParser;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class HyperVInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<IHyperVRestoreConfigParser>()
                    .ImplementedBy<HyperVRestoreConfigParser>()
                    .Named("HyperVRestoreConfigParser")
                    .LifeStyle.Singleton
                );
        }
    }
}
