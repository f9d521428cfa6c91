/*
 * Registers the replication data transmitter as transient and its factory as a shared singleton,
 * each under a component name.
 */
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Providers.Replication.Providers.Source;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ReplicationDataTransmitterInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Transient, so every resolve of the transmitter service builds a new instance rather
            // than reusing an earlier one.
            container.Register(Component.For<IReplicationDataTransmitter>().ImplementedBy<ReplicationDataTransmitter>().Named("ReplicationDataTransmitter").LifeStyle.Transient);
            container.Register(Component.For<IReplicationDataTransmitterFactory>().ImplementedBy<ReplicationDataTransmitterFactory>().Named("ReplicationDataTransmitterFactory").LifeStyle.Singleton);
        }
    }
}
