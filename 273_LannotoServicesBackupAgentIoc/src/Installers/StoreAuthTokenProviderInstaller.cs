/*
 * Registers the remote auth token manager as a singleton. Its trace source is picked at creation
 * from a trace manager resolved from the kernel, and its proxy helper and connection manager are
 * bound by component name.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Store.Services.Contracts;
using Castle.MicroKernel;
using Castle.MicroKernel.Handlers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class StoreAuthTokenProviderInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IAuthTokenManager>().ImplementedBy<RemoteSblAuthTokenProvider>()
                               .DynamicParameters((kernel, args) =>
                                                    {
                                                        // Resolving through the kernel requires
                                                        // BackupAgentTraceManager to be registered, and each
                                                        // such resolve must be balanced by a release, which
                                                        // the returned delegate provides.
                                                        var traceManager = kernel.Resolve<BackupAgentTraceManager>();
                                                        // Keying the argument by type hands the Sbl trace
                                                        // source to whichever constructor parameter is of
                                                        // type ITraceSource.
                                                        args[typeof(ITraceSource)] =
                                                            traceManager.GetTraceSource(
                                                                BackupAgentTraceManager.Variety.Sbl);
                                                        // Windsor calls the returned delegate when the token
                                                        // manager is released; for this singleton that
                                                        // happens when the container is disposed.
                                                        return (ComponentReleasingDelegate)(k =>
                                                                                          k.ReleaseComponent(
                                                                                              traceManager));
                                                    })
                               .DependsOn(Dependency.OnComponent(typeof (IProxyHelper<IAgentCustomAuthService>),
                                                                 "AgentCustomAuthProxyHelper"))
                               .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                               .LifeStyle.Singleton);
        }
    }
}
