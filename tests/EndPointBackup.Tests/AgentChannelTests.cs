using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api.Epm;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Plugins.Agent.Main;
using Lannoto.EndPointBackup.Providers.Agent.Config;
using Lannoto.EndPointBackup.Providers.Agent.UIFunctions;
using Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Xunit;
using ManagerPlugin = Lannoto.EndPointBackup.Plugins.Manager.Main.MainPlugin;

namespace EndPointBackup.Tests
{
    /// <summary>
    /// The manager's agent channel on epm_port and an agent on it. The manager's start opens the
    /// channel only after its licence check passes (MainPlugin.Start, EndpointManagerEngine.LicensePoll),
    /// which refuses here (no key); these runs begin behind that check, at the step the plugin takes
    /// after it. Agent and manager share one test profile (their files do not overlap).
    /// </summary>
    public class AgentChannelTests : IClassFixture<AgentChannelTests.RegisteredAgent>
    {
        private readonly RegisteredAgent registered;

        public AgentChannelTests(RegisteredAgent registered) => this.registered = registered;

        [Fact]
        public void AnAgentRegistersOverTheManagerChannelAndIsApproved()
        {
            Assert.False(registered.LicensePassed);
            Assert.False(registered.ApprovedOnFirstConnection);
            // The manager sent the new endpoint its identity, and served its next connection as approved.
            Assert.Equal(registered.EndpointId, ConfigProvider.GetInstance().GetCurrentConfig().Id);
            Assert.True(Assert.Single(EndpointManagerService.ListConnectedEndpoints()).IsApproved);
        }

        [Fact]
        public void TheAgentReceivesItsPolicyAndItsBackupStopsAtTheAgentsLicenceCheck()
        {
            var endpoint = EndpointManagerEngine.GetEndpointInfo(registered.EndpointId);
            var policy = new EndpointPolicy { Id = "policy-1", Name = "Documents", BackupLocationId = "location-1" };
            policy.IncludedDirectoryList.Add(new PolicyIncludedDirectory { Directory = new LannotoEncryptedString("/srv/documents"), ExcludedSubDirectories = new List<PolicyExcludedDirectory>() });

            // The policy's settings pushed as the settings handler pushes them; its realm selection and
            // tokens on the policy's (cloud) location are left out.
            EndpointManagerService.PushEndpointSettings(endpoint, policy.ToEndpointSettings(endpoint, null), new AzureSasLocationDetails(new Dictionary<RealmResource, string>()));
            Assert.True(SpinWait.SpinUntil(() => ConfigProvider.GetInstance().GetCurrentConfig().IncludedDirectoryList?.Count == 1, TimeSpan.FromSeconds(20)));
            Assert.True(ConfigProvider.GetInstance().GetCurrentConfig().IsApproved);

            // The manager starts a backup by the policy; the agent's BackupController refuses it: not licensed.
            EndpointManagerService.StartBackup(registered.EndpointId, true);
            OperationHistory backup = null;
            Assert.True(SpinWait.SpinUntil(() => (backup = ResultStoreProvider.GetInstance().GetLatestResult(registered.EndpointId, JobOperationTypes.backup)) != null, TimeSpan.FromSeconds(30)));
            Assert.NotEqual(ResultType.Success, backup.ResultType);
            Assert.Contains("FailedToStartBackupLicenseError", backup.DbErrorText);
        }

        [Fact]
        public void ARestoreTheManagerStartsStopsAtTheAgentsLicenceCheck()
        {
            EndpointManagerService.StartRestore(new RestoreDetails
            {
                EndpointToRestore = new EndPointMachineIdentifier(registered.EndpointId, null),
                EndpointMachineName = "pc-1",
                RestoreVersion = DateTime.UtcNow,
                FileIdsToRestore = new List<string>()
            });

            OperationHistory restore = null;
            Assert.True(SpinWait.SpinUntil(() => (restore = ResultStoreProvider.GetInstance().GetLatestResult(registered.EndpointId, JobOperationTypes.Restore)) != null, TimeSpan.FromSeconds(30)));
            Assert.NotEqual(ResultType.Success, restore.ResultType);
            Assert.Contains("FailedToStartRestoreLicenseError", restore.DbErrorText);
        }

        /// <summary>
        /// The manager's agent channel opened behind its licence check, and an agent registered on it
        /// with its own code and approved as the manager's UI functions approve it.
        /// </summary>
        public sealed class RegisteredAgent : IDisposable
        {
            private readonly ManagerPlugin manager = new ManagerPlugin();
            private readonly EndpointAgentController agent;

            public RegisteredAgent()
            {
                typeof(Paths).GetProperty(nameof(Paths.CurrentProfileName)).SetValue(null, "epb2-test-" + Guid.NewGuid().ToString("N"));
                // The manager's state of earlier tests in this process is let go.
                Lannoto.EndPointBackup.Providers.Manager.Config.ConfigProvider.GetInstance().Dispose();
                EndpointManagerService.CloseAgentConnections();
                Lannoto.EndPointBackup.Providers.Manager.Config.ConfigProvider.GetInstance().DatabasePath = Path.Combine(Paths.GetBaseDir(), "Config.db");
                EndpointManagerService.ResultStoreProvider = new ResultStoreProvider { DatabasePath = Path.Combine(Paths.GetBaseDir(), "ManagerResults.db") };
                Directory.CreateDirectory(Paths.GetConfigDir());

                LicensePassed = EndpointManagerEngine.LicensePoll();
                // As the manager's CMC connection stores its MSP's details.
                EndpointManagerEngine.UpdateCmcSettings(new CmcSettings { MspDetails = new EndpointMspDetailsBrief { MspDetails = new EntityDetailsBrief { DisplayName = "MSP 1" } } });
                // What MainPlugin.Start does once the check passes.
                Call(manager, "StartManagerWcfServer", false);
                EndpointManagerService.Start();

                // The agent as its MainPlugin.Start sets it up.
                JobScheduler.Instance.Init(new TraceSource(string.Empty, false));
                var ui = new UiFunctionsProviderAgent(ResultStoreProvider.GetInstance(), (sender, progress) => agent?.UpdateProgressEvent(progress), new TraceSource(string.Empty, false));
                EndpointDetailsProvider.GetInstance().CreateIfNotExists();
                ConfigProvider.GetInstance().GetCurrentConfig();
                agent = new EndpointAgentController(ResultStoreProvider.GetInstance(), ui);
                UiFunctionsProviderAgent.EndpointAgentController = agent;
                EndpointAgentController.DoSslCertificateCheck();
                Call(agent, "LoadEndpointSettings");
                agent.SetConnectionSettings(new EpmConnSettingsBrief { AccessKey = "access-key-1", ServerAddress = "127.0.0.1:35593" });
                agent.ConnectToEndpointManager(false, true);

                var connected = EndpointManagerService.ListConnectedEndpoints().Single();
                EndpointId = connected.EndpointInfo.Id;
                ApprovedOnFirstConnection = connected.IsApproved;
                SpinWait.SpinUntil(() => ConfigProvider.GetInstance().GetCurrentConfig().Id == EndpointId, TimeSpan.FromSeconds(20));
                EndpointManagerEngine.ApproveEndpoint(EndpointId, null, null, connected.EndpointInfo.EntityId);
                // Mono's net.tcp listener can lose a connection that it accepts while it still closes
                // another (its accept reads the remote address of every channel it holds), and the agent
                // then waits for the manager's answer for ever: the first channel is let go, and seen
                // closed by the manager, before the agent connects again.
                ((ICommunicationObject)typeof(EndpointAgentController).GetField("duplexChannelFactory", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(agent)).Abort();
                var agents = (System.Collections.IDictionary)typeof(EndpointManagerService).GetField("connectedAgents", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                SpinWait.SpinUntil(() => agents.Values.Cast<ConnectedAgent>().All(a => a.IsChannelClosed()), TimeSpan.FromSeconds(20));
                agent.ConnectToEndpointManager(false, true);
            }

            public bool LicensePassed { get; }
            public bool ApprovedOnFirstConnection { get; }
            public string EndpointId { get; }

            public void Dispose()
            {
                agent.Stop();
                EndpointManagerService.CloseAgentConnections();
                ((ServiceHost)typeof(ManagerPlugin).GetField("agentServiceHost", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager))?.Abort();
                EndpointManagerService.Stop();
                JobScheduler.Instance.AbortAllJobsWithType(false, null);
                Lannoto.EndPointBackup.Providers.Manager.Config.ConfigProvider.GetInstance().Dispose();
                // The process's one result store (static) lives in this profile: let go with it.
                foreach (var field in new[] { "instance", "database", "resultsProvider" })
                    typeof(ResultStoreProvider).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
                try { Directory.Delete(Paths.GetBaseDir(), true); } catch (IOException) { }
                typeof(Paths).GetProperty(nameof(Paths.CurrentProfileName)).SetValue(null, string.Empty);
            }

            private static void Call(object target, string method, params object[] args) =>
                target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }
    }
}

namespace EndPointBackup.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Lannoto.Common.JobScheduler;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.EndPointBackup.Providers.Agent.UIFunctions;
    using Lannoto.EndPointBackup.Providers.Agent.UIFunctions.JobTypes;
    using Xunit;

    public class AgentStopBackupsTests
    {
        [Fact]
        public void AStopBackupsInstructionClearsTheScheduledBackups()
        {
            JobScheduler.Instance.Init(new TraceSource(string.Empty, false));
            var ui = new UiFunctionsProviderAgent(null, null, new TraceSource(string.Empty, false));
            var scheduled = (List<Job>)typeof(JobScheduler).GetField("RunOnceAndScheduledJobsList", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // A daily schedule: its first run is minutes away, so it does not start during the test.
            JobScheduler.Instance.AddJob(new BackupJob(null, TimeSpan.FromDays(1)));
            try
            {
                Assert.Contains(scheduled.ToArray(), job => job is BackupJob);

                ui.StopBackups();

                Assert.True(SpinWait.SpinUntil(() => !scheduled.ToArray().Any(job => job is BackupJob), TimeSpan.FromSeconds(10)));
                Assert.True(ui.AreBackupsStopped());
            }
            finally
            {
                ((Timer)typeof(UiFunctionsProviderAgent).GetField("stoppedBackupTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ui))?.Dispose();
                JobScheduler.Instance.ClearScheduledJobs(typeof(BackupJob));
            }
        }
    }
}
