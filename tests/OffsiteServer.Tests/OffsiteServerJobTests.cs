using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Services.OffsiteServer;
using Lannoto.Services.OffsiteServer.Library.Helpers;
using Lannoto.Services.OffsiteServer.Library.Managers;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Rest;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Xunit;
using RemoteUiService = Lannoto.Services.OffsiteServer.Library.ServicesImplementation.UiRemote.OffsiteServerUiService;

namespace OffsiteServer.Tests
{
    /// <summary>
    /// The offsite server's jobs through its classes as the service program (159) joins them.
    /// </summary>
    public class OffsiteServerJobTests : IClassFixture<OffsiteServerFixture>
    {
        private readonly OffsiteServerFixture fixture;

        public OffsiteServerJobTests(OffsiteServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AccountIsCreatedInTheServersConfigurationAndListed()
        {
            var helper = fixture.Factory.AosServiceHelper;
            var username = "customer" + Guid.NewGuid().ToString("N").Substring(0, 6);

            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OffsiteServer.Tests", username);
            System.IO.Directory.CreateDirectory(folder);
            // The folder's drive as the UI's drive list gives it (its device names the volume).
            var drive = helper.GetDriveList().OrderByDescending(d => d.Directory?.Length ?? 0).First(d => folder.StartsWith(d.Directory ?? "/"));
            var location = new BackupLocationBrief
            {
                Id = Guid.NewGuid().ToString(), LocationType = Enums.LocationType.Local, Directory = folder, Description = "Customer folder",
                DeviceId = drive.DeviceId, VolumeName = drive.VolumeName, VolumeSerialNumber = drive.VolumeSerialNumber, FileSystem = drive.FileSystem, Name = drive.Name
            };

            var id = helper.CreateAccount(new AccountBrief { Username = username, Password = "Passw0rd!", DisplayName = "Customer", BackupLocation = location });

            Assert.False(string.IsNullOrEmpty(id));
            var listed = helper.GetUserAccountList().Single(a => a.Id == id);
            Assert.Equal(username, listed.Username);
            Assert.Equal(folder, helper.GetBackupLocationByAccountId(id).Directory);
            // A second account of the same name is refused.
            Assert.ThrowsAny<Exception>(() => helper.CreateAccount(new AccountBrief { Username = username, Password = "x", DisplayName = "Again", BackupLocation = location }));
        }

        [Theory]
        [InlineData(JobOperationType.OffsiteBackup, "RemoteSecondaryBackupController")]
        [InlineData(JobOperationType.SecondaryRemoteRestore, "RemoteSecondaryRestoreController")]
        [InlineData(JobOperationType.RetentionCleanup, "RemoteRetentionCleanupController")]
        [InlineData(JobOperationType.SeedImport, "SeedImportController")]
        public void JobsTheAgentStartsAreServedByTheirControllers(JobOperationType operation, string controller)
        {
            var job = new Job { ID = Guid.NewGuid().ToString(), JobType = new JobType { OperationType = operation } };

            var instance = fixture.Factory.OperationControllerManager.GetOperationControllerInstance(fixture.Factory.DefaultLogger, job, true);

            Assert.Equal(controller, instance.GetType().Name);
        }

        [Fact]
        public void AJobTypeTheServerDoesNotServeIsRefused()
        {
            var job = new Job { ID = Guid.NewGuid().ToString(), JobType = new JobType { OperationType = JobOperationType.InstantBoot } };

            Assert.Throws<NotSupportedException>(() => fixture.Factory.OperationControllerManager.GetOperationControllerInstance(fixture.Factory.DefaultLogger, job, true));
        }

        [Fact]
        public void UiServiceAnswersTheServersStatusOverItsChannel()
        {
            var port = FreePort();
            var profileMigration = new ProfileMigrationProvider(fixture.Factory.ProfileFolderProvider, new WindowsServiceProvider());
            var service = new RemoteUiService(fixture.Factory, profileMigration, null);
            ServiceHost host = null;
            OnOwnThread(() => host = UiServiceFactory.BuildService(service, fixture.Factory, "OffsiteServerUiService", IPAddress.Loopback, port));
            try
            {
                SimpleResponse status = null;
                OnOwnThread(() => new OffsiteServerUiProxyHelper<IOffsiteServerUiService>().OpenConnection(
                    new UiConnectionDetails { ServerAddress = "127.0.0.1", ServerPort = port },
                    proxy => status = proxy.GetOffsiteProductPreReq()));

                Assert.True(status.Success);
                Assert.Contains("\"V9ConfigDatabaseConfigured\": true", status.Data);
                Assert.Contains("\"IsOBSConnectedToCMC\": false", status.Data);

                // Calls that need a signed-in session are refused without one.
                SimpleResponse accounts = null;
                OnOwnThread(() => new OffsiteServerUiProxyHelper<IOffsiteServerUiService>().OpenConnection(
                    new UiConnectionDetails { ServerAddress = "127.0.0.1", ServerPort = port },
                    proxy => accounts = proxy.GetAccounts()));
                Assert.False(accounts.Success);
            }
            finally
            {
                host.Abort();
            }
        }

        [Fact]
        public void AnAccountStartsASessionOnTheControlChannelWithItsOwnPassword()
        {
            var username = "customer" + Guid.NewGuid().ToString("N").Substring(0, 6);
            CreateAccount(username, "Passw0rd!");
            var port = FreePort();
            ServiceHost host = null;
            OnOwnThread(() => host = RestServiceFactory.BuildService(new OffsiteServerRestService(fixture.Factory, 36000), fixture.Factory, "OffsiteServerRestService", IPAddress.Loopback, port));
            try
            {
                var sessions = new SessionsProxy(new ProxyClientConfig(), null);
                Lannoto.Obs.SharedContracts.Service.Data.Connection.ControlConnectionDetails Connection(string password) =>
                    new Lannoto.Obs.SharedContracts.Service.Data.Connection.ControlConnectionDetails { ServerAddress = "127.0.0.1", ServerPort = port, UserName = username, Password = password };
                SessionDetails Session(string password) =>
                    new SessionDetails(Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType.BackupSession, username, password, ServiceVersions.Current.Vmb);

                // The account's own password starts a session; calls in it go with the session's token.
                var connection = Connection("Passw0rd!");
                SessionResponse started = null;
                OnOwnThread(() => started = sessions.StartSession(connection, Session("Passw0rd!")));
                Assert.Null(started.ErrorCode);
                Assert.False(string.IsNullOrEmpty(started.SessionId));
                BaseResponse refused = null;
                OnOwnThread(() => refused = sessions.EndSession(connection, started.SessionId));
                Assert.Equal("ALTERR_AOSSERVICE_015", refused.ErrorCode);
                connection.SetAuthenticatedDetails(started.Jwt);
                BaseResponse ended = null;
                OnOwnThread(() => ended = sessions.EndSession(connection, started.SessionId));
                Assert.Null(ended.ErrorCode);

                // A wrong password, or a token of an ended session, is refused by the server's validator.
                Assert.ThrowsAny<Exception>(() => OnOwnThread(() => { sessions.StartSession(Connection("wrong"), Session("wrong")); }));
                Assert.ThrowsAny<Exception>(() => OnOwnThread(() => { sessions.EndSession(connection, started.SessionId); }));
            }
            finally
            {
                host.Abort();
            }
        }

        [Fact]
        public void TheAgentsOffsiteClientStartsASessionAndCallsInItWithItsToken()
        {
            var username = "agent" + Guid.NewGuid().ToString("N").Substring(0, 6);
            CreateAccount(username, "Passw0rd!");
            var port = FreePort();
            ServiceHost host = null;
            OnOwnThread(() => host = RestServiceFactory.BuildService(new OffsiteServerRestService(fixture.Factory, 36000), fixture.Factory, "OffsiteServerRestService", IPAddress.Loopback, port));
            try
            {
                // 067's offsite copy, restore and retention open their session through 107's connection,
                // whose client comes from the program's configuration (App.config): it runs in a domain
                // of its own, as the test host has read another configuration before.
                var domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = typeof(OffsiteServerJobTests).Assembly.Location + ".config"
                });
                domain.SetData("port", port);
                domain.SetData("username", username);
                OnOwnThread(() => domain.DoCallBack(AgentSession));
                var result = (string)domain.GetData("result");
                AppDomain.Unload(domain);

                Assert.Equal("session started, installation id answered", result);
            }
            finally
            {
                host.Abort();
            }
        }

        [Fact]
        public void CentralConsoleLinkIsNeverEstablished()
        {
            var cmc = fixture.Factory.AosCmcManager;

            var status = cmc.GetCmcStatus();

            Assert.Equal(MspConnectionStatus.Disconnected, status.ConnectionStatus);
            Assert.Equal(MspDisconnectedReason.NotRegistered, status.DisconnectedReason);
            Assert.False(cmc.IsLinkedToCmc());
            Assert.ThrowsAny<Exception>(() => cmc.Register("key", "user", "password", "127.0.0.1", null));
        }

        [Fact]
        public void UiContractHoldsEveryPartOnceWithDistinctRoutes()
        {
            var contract = ContractDescription.GetContract(typeof(IOffsiteServerUiService));
            var names = contract.Operations.Select(o => o.Name).ToList();

            Assert.Equal(names.Count, names.Distinct().Count());
            Assert.Contains("RegisterToCmc", names);
            Assert.Contains("GetReplicationHosts", names);
            Assert.Contains("ReplicationSummary", names);
            var routes = contract.Operations.Select(o =>
            {
                var invoke = o.Behaviors.Find<WebInvokeAttribute>();
                return invoke.Method + " " + invoke.UriTemplate;
            }).ToList();
            Assert.Equal(routes.Count, routes.Distinct().Count());
        }

        private static void AgentSession()
        {
            var domain = AppDomain.CurrentDomain;
            var username = (string)domain.GetData("username");
            var connection = new Lannoto.Store.AosV7.Wcf.AosWcfConnection();
            var details = new Lannoto.Obs.SharedContracts.Service.Data.Connection.ControlConnectionDetails { ServerAddress = "127.0.0.1", ServerPort = (int)domain.GetData("port"), UserName = username, Password = "Passw0rd!" };
            var started = connection.StartSession(details, new SessionDetails(Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType.BackupSession, username, "Passw0rd!", ServiceVersions.Current.Vmb));
            var installation = connection.GetInstallationId(started.SessionId);
            connection.EndSession(started.SessionId);
            domain.SetData("result", !string.IsNullOrEmpty(started.SessionId) && installation.ErrorCode == null ? "session started, installation id answered" : "refused");
        }

        // An account with a folder location, as the UI service creates one.
        private void CreateAccount(string username, string password)
        {
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OffsiteServer.Tests", username);
            System.IO.Directory.CreateDirectory(folder);
            var helper = fixture.Factory.AosServiceHelper;
            var drive = helper.GetDriveList().OrderByDescending(d => d.Directory?.Length ?? 0).First(d => folder.StartsWith(d.Directory ?? "/"));
            helper.CreateAccount(new AccountBrief
            {
                Username = username, Password = password, DisplayName = "Customer",
                BackupLocation = new BackupLocationBrief { Id = Guid.NewGuid().ToString(), LocationType = Enums.LocationType.Local, Directory = folder, DeviceId = drive.DeviceId }
            });
        }

        // Mono's WCF leaves transaction scopes on the threads that open hosts and call services,
        // which later SQLite connections on those threads would meet: they run on a thread of their own.
        private static void OnOwnThread(Action action)
        {
            Exception error = null;
            var thread = new System.Threading.Thread(() =>
            {
                try { action(); } catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            if (error != null)
            {
                throw new Exception("Failed on its own thread", error);
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
