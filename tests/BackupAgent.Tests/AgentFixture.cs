using System;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Lannoto.Services.BackupAgent.Proxy;
using Topshelf;

namespace BackupAgent.Tests
{
    /// <summary>
    /// The backup agent of node 2 (port 36022), started as its service control starts it: the
    /// container from 273's installers, the store inception, then the "BackupAgent" service
    /// control; its service is reached through 167's proxy on the loopback address, as the engine
    /// reaches it.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public IWindsorContainer Container { get; }
        private readonly ServiceControl agent;

        public AgentFixture()
        {
            BackupAgentStartupHelper.BackupAgentServiceName = "2";
            Container = new WindsorContainer();
            Container.AddFacility<TypedFactoryFacility>();
            Container.Install(FromAssembly.Named("Lannoto.Services.BackupAgent"));
            Lannoto.Providers.SblStore.SblStoreHelper.InitializeInception(Container.Resolve<IProfileFolderProvider>("ProfileFolderProvider"), true, true);
            agent = Container.Resolve<ServiceControl>("BackupAgent");
            agent.Start(null);
        }

        public void Call(Action<IBackupAgentService> work)
        {
            var details = new BackupAgentConnectionDetails
            {
                ServerAddress = "127.0.0.1",
                ServerPort = BackupAgentStartupHelper.Configuration.Port.ToString(),
                ServerWcfChannelName = "LannotoBackupAgentService",
                Username = BackupAgentConnectionDetails.BackupAgentUsername,
                Password = "engine"
            };
            // On its own thread, as the engine calls from its own (167's client under Mono no longer
            // leaves a transaction scope on the calling thread; see BackupAgentClientManager).
            System.Threading.Tasks.Task.Factory.StartNew(() => new BackupAgentProxyHelper<IBackupAgentService>().OpenConnection(details, proxy => work(proxy)),
                System.Threading.Tasks.TaskCreationOptions.LongRunning).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            agent.Stop(null);
            Lannoto.Providers.SblStore.SblStoreHelper.ReleaseInception();
            Container.Dispose();
        }
    }
}
