/*
 * Registers DedupServiceAdminTokens as the singleton IDedupServiceAdminTokens, with its proxy
 * helper and connection manager bound to the components named AgentCustomAuthProxyHelper and
 * ConnectionManager. Binding by name overrides Windsor's default choice of registration for those
 * interfaces. The instances are captured when the singleton is first built and are reused after
 * that.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Services.Agent.CustomAuth.Interface;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class DedupServiceAdminTokensInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<IDedupServiceAdminTokens>()
                    .ImplementedBy<DedupServiceAdminTokens>()
                    .Named("DedupServiceAdminTokens")
                    .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                    .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                    .LifeStyle.Singleton
            );
        }
    }
}
