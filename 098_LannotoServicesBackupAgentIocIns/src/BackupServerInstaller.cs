/*
 * Registers the V6 BackupServerProviderFactory as the singleton IBackupServerProviderFactory,
 * named so that other registrations can bind to it by that name.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using System;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    /// <summary>
    /// The attribute only raises compiler warnings where the class is referenced; assembly scanning
    /// still finds and runs this installer.
    /// </summary>
    [Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
    public class BackupServerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For(typeof(Contracts.BackupServer.IBackupServerProviderFactory))
                    .ImplementedBy(typeof(Factories.V6Factories.BackupServerProviderFactory))
                    .Named("BackupServerProviderFactory")
                    .LifeStyle.Singleton
            );
        }
    }
}
