/*
 * Registers the email provider as a singleton that logs through BackupAgentLogProvider, the same
 * named log the licensing provider uses.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Providers.Notifications;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class NotificationsInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // As a singleton, it keeps the log provider it receives on first resolution for the
            // container's lifetime.
            container.Register(Component
                .For<IEmailProvider>()
                .ImplementedBy<EmailProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider"))
                .Named("EmailProvider")
                .LifeStyle.Singleton);
        }
    }
}
