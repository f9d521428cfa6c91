using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.Agent.Worker.CustomAuthServiceImplementation;

namespace BackupAgent.Tests
{
    /// <summary>
    /// The engine's end of the pairing: 221's custom-auth service, hosted by 118's service manager
    /// on port 36023 as the engine's service control hosts it, where the agent calls back. Its
    /// configuration sync answers with the given cache, its store server keeps the jobs' store
    /// tokens and hosts the store services (on the ports of the tests' App.config); the engine's
    /// other parts answer nothing.
    /// </summary>
    internal sealed class EngineCustomAuthHost : IDisposable
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();
        private readonly AgentCustomAuthServiceManager manager;

        public EngineCustomAuthHost(IWindsorContainer agentContainer, IConfigCacheDatabase cache)
        {
            var log = agentContainer.Resolve<ILogProvider>("BackupAgentLogProvider");
            var configSync = Generator.CreateInterfaceProxyWithoutTarget<IConfigSync>(
                new Answering(m => m.Name == nameof(IConfigSync.GetConfigCacheDatabaseFromConfigDatabaseById) ? cache : null));
            var constructor = typeof(AgentCustomAuthService).GetConstructors().Single();
            var service = (AgentCustomAuthService)constructor.Invoke(constructor.GetParameters().Select(p =>
                p.ParameterType == typeof(ILogProvider) ? log
                : p.ParameterType == typeof(IConfigSync) ? configSync
                : Generator.CreateInterfaceProxyWithoutTarget(p.ParameterType, new Answering(m => null))).ToArray());
            var profile = agentContainer.Resolve<IProfileFolderProvider>("ProfileFolderProvider");
            // The engine's store server (it keeps the jobs' store tokens and hosts the store services), as
            // the engine's service control starts it.
            Lannoto.Providers.SblStore.SblServerHelper.InitializeInception(profile);
            manager = new AgentCustomAuthServiceManager(service, log, profile,
                agentContainer.Resolve<IServiceCredentialManagement>(), "LannotoAgentCustomAuthService", "0.0.0.0", "36023");
            // On its own thread: Mono's ServiceHost.Open leaves a transaction scope on the opening thread.
            Task.Factory.StartNew(manager.BuildService, TaskCreationOptions.LongRunning).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            manager.UnloadService();
            Lannoto.Providers.SblStore.SblServerHelper.ReleaseInception();
        }

        private class Answering : IInterceptor
        {
            private readonly Func<MethodInfo, object> answer;

            public Answering(Func<MethodInfo, object> answer)
            {
                this.answer = answer;
            }

            public void Intercept(IInvocation invocation)
            {
                var type = invocation.Method.ReturnType;
                invocation.ReturnValue = answer(invocation.Method) ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
            }
        }
    }
}
