/*
 * Registers the replication transmitter as transient, so each resolution yields a new
 * ReplicationDataTransmitter, and ReplicationDataTransmitterFactory as one shared instance. The
 * factory is an ordinary implemented class, not a container-generated typed factory, so how it
 * creates transmitters is decided by its own code.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Providers.Replication.Providers.Source;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ReplicationDataTransmitterInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<IReplicationDataTransmitter>()
                    .ImplementedBy<ReplicationDataTransmitter>()
                    .Named("ReplicationDataTransmitter")
                    .LifeStyle.Transient
            );

            container.Register(
                Component.For<IReplicationDataTransmitterFactory>()
                    .ImplementedBy<ReplicationDataTransmitterFactory>()
                    .Named("ReplicationDataTransmitterFactory")
                    .LifeStyle.Singleton
            );
        }
    }
}
