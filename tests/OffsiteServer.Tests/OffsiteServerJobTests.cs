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
using Lannoto.Vmb.SharedContracts.Data.Config;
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
        public void TheMappingDownloadServesTheSessionsMappingFileAndNoFileOutsideItsFolder()
        {
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OffsiteServer.Tests", "mapping-" + Guid.NewGuid().ToString("N"));
            var mapping = System.IO.Path.Combine(System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, "session")).FullName, "web01.map");
            var other = System.IO.Path.Combine(folder, "Config.db");
            System.IO.File.WriteAllBytes(mapping, new byte[] { 1, 2, 3 });
            System.IO.File.WriteAllBytes(other, new byte[] { 4, 5, 6 });
            // The replication target answers as it does once the session's mapping file is built.
            var target = (Lannoto.Providers.Replication.Contracts.IReplicationTarget)new Castle.DynamicProxy.ProxyGenerator().CreateInterfaceProxyWithoutTarget(
                typeof(Lannoto.Providers.Replication.Contracts.IReplicationTarget), new LatestMappingPath(mapping));
            var service = new Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Replication.ReplicationDataService(target, fixture.Factory.ReplicationTargetFileUploader, s => { }, fixture.Factory.ReplicationLogger);
            var replicationSessionId = Guid.NewGuid();

            // As the replication source asks for the latest mapping path, then downloads what it names.
            var path = service.GetLatestMappingPath("session-1", replicationSessionId).MappingPath;
            var refused = service.StartMappingFileDownload("session-1", replicationSessionId, other, 0);
            var started = service.StartMappingFileDownload("session-1", replicationSessionId, path, 0);

            Assert.Equal("ALTERR_REPLICATIONSERVICE_005", refused.ErrorCode);
            Assert.Null(started.ErrorCode);
            Assert.Equal(new byte[] { 1, 2, 3 }, service.DownloadMappingFileChunk("session-1", started.FileTransferGuid, 0, 3).Data);
            service.EndDownloadMappingFile("session-1", started.FileTransferGuid);
            System.IO.Directory.Delete(folder, true);
        }

        [Fact]
        public void SeedImportOfARealmTheSeedFolderDoesNotHoldFailsTheJob()
        {
            // The job as the UI service's seed/import enqueues it, on folders of the drive that holds them.
            var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OffsiteServer.Tests", "seed-" + Guid.NewGuid().ToString("N"));
            var drive = fixture.Factory.AosServiceHelper.GetDriveList().OrderByDescending(d => d.Directory?.Length ?? 0).First(d => root.StartsWith(d.Directory ?? "/"));
            Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation Folder(string name) => new Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation
            {
                ID = Guid.NewGuid().ToString(), DeviceId = drive.DeviceId, VolumeSerialNumber = drive.VolumeSerialNumber, Directory = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, name)).FullName
            };
            var job = new Job
            {
                ID = Guid.NewGuid().ToString(), VmName = "web01", VirtualMachineSystemId = "100", HostId = "host-pve", ClusterId = "cluster-pve",
                JobType = new JobType { OperationType = JobOperationType.SeededImport }, StoreAuthToken = Guid.NewGuid().ToString(), CustomerId = Guid.NewGuid().ToString(),
                OperationParameters = new Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.OffsiteCopyParameters { TargetBackupLocation = Folder("account"), SeedBackupLocation = Folder("seed"), RealmId = Guid.NewGuid() }
            };
            var controller = fixture.Factory.OperationControllerManager.GetOperationControllerInstance(fixture.Factory.DefaultLogger, job, true);

            ((Lannoto.Services.OffsiteServer.Library.Controllers.BaseOperationController)controller).Start(false);

            Assert.Equal(Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Failure, job.OperationResult.JobResult);
            var items = controller.GetErrors().SelectMany(e => e.Items).ToList();
            Assert.Contains(items, i => i.ErrorCode == "ALTERR_SEEDIMPORTCONTROLLER_003");
            // The seed's realm is looked up in the seed folder and is not there; nothing reaches the account.
            Assert.Contains(items, i => i.ErrorCode.Contains("Realm.altj"));
            Assert.Empty(System.IO.Directory.EnumerateFileSystemEntries(System.IO.Path.Combine(root, "account")));
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void SeedTheAgentWroteToDiskIsImportedIntoTheAccountsLocation()
        {
            var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OffsiteServer.Tests", "seed-" + Guid.NewGuid().ToString("N"));
            var drive = fixture.Factory.AosServiceHelper.GetDriveList().OrderByDescending(d => d.Directory?.Length ?? 0).First(d => root.StartsWith(d.Directory ?? "/"));
            LocalBackupLocation Folder(string name) => new LocalBackupLocation
            {
                ID = Guid.NewGuid().ToString(), BackupLocationPoolId = "pool-1", DeviceId = drive.DeviceId, VolumeSerialNumber = drive.VolumeSerialNumber,
                Directory = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, name)).FullName
            };
            using (var host = new Proxmox.Tests.StandInHost())
            using (var agent = new Castle.Windsor.WindsorContainer())
            {
                // The agent backs up VM 100 of the stand-in Proxmox host and writes its seed to disk (an
                // offsite copy job with SeedToDisk); both run their controllers' steps behind the licence check.
                Lannoto.Services.BackupAgent.Interface.Helpers.BackupAgentStartupHelper.BackupAgentServiceName = "1";
                agent.AddFacility<Castle.Facilities.TypedFactory.TypedFactoryFacility>();
                agent.Install(Castle.Windsor.Installer.FromAssembly.Named("Lannoto.Services.BackupAgent"));
                var manager = agent.Resolve<Lannoto.Contracts.Interfaces.Controllers.IOperationControllerManager>("OperationControllerManager");
                var settings = host.Settings;
                settings.ID = "host-pve"; settings.HostName = "pve1"; settings.HostType = HostType.Proxmox; settings.ClusterId = "cluster-pve"; settings.HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Linux;
                var vm = new VirtualMachine { ID = "vm-db-100", HostId = settings.ID, VirtualMachineSystemId = "100", VirtualMachineName = "web01", BackupSettings = new VirtualMachineBackupSettings { CbtEnabled = true, DedupEnabled = true } };
                var pool = new BackupLocationPool { ID = "pool-1", IsPrimary = true, BackupLocations = new System.Collections.Generic.List<BackupLocation> { Folder("primary") } };
                var store = new SblStoreServiceDetails(host.InstallationId) { Address = "127.0.0.1" };
                // The agent's jobs reach the store services in this process, the offsite server's, whose
                // store server has their tokens registered, as an engine registers its agents' jobs' tokens.
                Job AgentJob(JobOperationType type, object parameters, Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig.BasePreloadedConfig config)
                {
                    var agentJob = new Job
                    {
                        ID = Guid.NewGuid().ToString(), HostId = settings.ID, HostName = "pve1", HostLabel = "pve1", HostType = HostType.Proxmox, HostOperatingSystem = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Linux,
                        VirtualMachineDbId = vm.ID, VirtualMachineSystemId = "100", VmName = "web01", ClusterId = settings.ClusterId, JobType = new JobType { OperationType = type },
                        TriggerType = TriggerType.Manual, OperationTime = DateTime.Now, OperationParameters = (Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.BaseOperationParameters)parameters, PreloadedConfig = config
                    };
                    Lannoto.Providers.SblStore.SblAuthTokenManager.AddToken(Guid.Parse(agentJob.ID), agentJob.StoreAuthToken);
                    return agentJob;
                }
                var backup = manager.GetOperationControllerInstance(AgentJob(JobOperationType.Backup, new Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.BackupParameters { RetentionPolicySettings = new Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings() },
                    new Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig.BackupPreloadedConfig { HostMachine = settings, VirtualMachine = vm, PrimaryRepositoryPool = pool, SblStoreServiceDetails = store, LicenseDetails = new Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails() }));
                Call(backup, "StartActiveTime");
                Member(backup, "TemporaryFolderProvider", ((Lannoto.Contracts.Interfaces.IProviderFactory)Member(backup, "ProviderFactory")).GetIDisposableTempFolderProvider((Lannoto.Contracts.Interfaces.Logging.ILogProvider)Member(backup, "Logger")));
                foreach (var step in new[] { "InitialiseParameters", "InitialiseBackup", "PreAllowedOperationCalls", "PreBackupOperations", "PlatformSpecificPreBackupCalls", "PrepareBackupData", "MainBackupOperations", "AdditionalOperations", "PostBackupOperations" })
                    Call(backup, step);
                var backupResult = Call(backup, "BuildOperationResult", Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success, false);
                foreach (var step in new[] { "PlatformSpecificReleaseOperations", "FinaliseBackupData", "FinaliseReplication", "PlatformSpecificFollowUpOperations", "FollowUpOperations", "FollowUpOperationsCdp" })
                    Call(backup, step, step.StartsWith("Finalise") ? new[] { backupResult, null } : new[] { backupResult });

                var seed = manager.GetOperationControllerInstance(AgentJob(JobOperationType.OffsiteBackup, new Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.OffsiteCopyParameters { SeedToDisk = true, OffsiteLocationOverride = Folder("seed") },
                    new Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig.OffsiteCopyPreloadedConfig { HostMachine = settings, VirtualMachine = vm, PrimaryRepositoryPool = pool, StoreServiceDetails = store, EncryptionKey = "Seed-Key-1", SecondaryRepositoryPools = new System.Collections.Generic.List<BackupLocationPool>() }));
                Call(seed, "StartActiveTime");
                var temp = ((Lannoto.Contracts.Interfaces.IProviderFactory)Member(seed, "ProviderFactory")).GetIDisposableTempFolderProvider((Lannoto.Contracts.Interfaces.Logging.ILogProvider)Member(seed, "Logger"), "DataTransferTemp", "");
                Member(seed, "temporaryFolderProvider", temp);
                Member(seed, "sourceWorkingDirectory", System.IO.Directory.CreateDirectory(System.IO.Path.Combine(temp.FolderPath, "Source")).FullName);
                Member(seed, "targetWorkingDirectory", System.IO.Directory.CreateDirectory(System.IO.Path.Combine(temp.FolderPath, "Target")).FullName);
                foreach (var step in new[] { "InitialiseParameters", "InitialiseLocations", "PreOffsiteBackupOperations", "MainOffsiteBackupOperations", "PostOffsiteBackupOperations" })
                    Call(seed, step);
                Call(seed, "SaveBackupData", Call(seed, "BuildOperationResult", Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success, false), null);
                ((IDisposable)Member(seed, "secondaryTargetLogic")).Dispose();

                // The SeededImport job as the UI service's seed/import enqueues it for the seed's realm.
                var realmId = Guid.ParseExact(System.IO.Path.GetFileName(System.IO.Directory.GetDirectories(System.IO.Path.Combine(root, "seed", "VMB9")).Single(d => System.IO.File.Exists(System.IO.Path.Combine(d, "Realm.altj")))), "N");
                var job = new Job
                {
                    ID = Guid.NewGuid().ToString(), VmName = "web01", VirtualMachineSystemId = "100", HostId = "host-pve", ClusterId = "cluster-pve",
                    JobType = new JobType { OperationType = JobOperationType.SeededImport }, StoreAuthToken = Guid.NewGuid().ToString(), CustomerId = Guid.NewGuid().ToString(),
                    OperationParameters = new Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.OffsiteCopyParameters { TargetBackupLocation = Folder("account"), SeedBackupLocation = Folder("seed"), RealmId = realmId }
                };
                // Its store token registered with the server's store server, as the server's job worker registers it.
                Lannoto.Providers.SblStore.SblAuthTokenManager.AddToken(Guid.Parse(job.ID), job.StoreAuthToken);
                var controller = fixture.Factory.OperationControllerManager.GetOperationControllerInstance(fixture.Factory.DefaultLogger, job, true);
                ((Lannoto.Services.OffsiteServer.Library.Controllers.BaseOperationController)controller).Start(false);

                Assert.Equal(Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success, job.OperationResult.JobResult);
                // The VM's version is in the account's location, under the customer's entity.
                Assert.Single(System.IO.Directory.GetFiles(System.IO.Path.Combine(root, "account", "VMB9"), "LastSuccessful*.altj", System.IO.SearchOption.AllDirectories),
                    f => f.Contains(job.CustomerId + "_cluster-pve_100"));
            }
        }

        private static object Member(object target, string name, object value = null)
        {
            const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                if (type.GetField(name, Any) is System.Reflection.FieldInfo field) { if (value != null) field.SetValue(target, value); return field.GetValue(target); }
                if (type.GetProperty(name, Any) is System.Reflection.PropertyInfo property) { if (value != null) property.SetValue(target, value); return property.GetValue(target); }
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        private static object Call(object target, string name, params object[] args)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (method != null)
                {
                    try { return method.Invoke(target, args); }
                    catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                }
            }
            throw new MissingMethodException(target.GetType().Name, name);
        }

        [Fact]
        public void UiServiceAnswersTheServersStatusOverItsChannel()
        {
            var profileMigration = new ProfileMigrationProvider(fixture.Factory.ProfileFolderProvider, new WindowsServiceProvider());
            var service = new RemoteUiService(fixture.Factory, profileMigration, null);
            OnNewHost(port => UiServiceFactory.BuildService(service, fixture.Factory, "OffsiteServerUiService", IPAddress.Loopback, port), port =>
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
            });
        }

        [Fact]
        public void AnAccountStartsASessionOnTheControlChannelWithItsOwnPassword()
        {
            var username = "customer" + Guid.NewGuid().ToString("N").Substring(0, 6);
            CreateAccount(username, "Passw0rd!");
            OnNewHost(RestHost, port =>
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
            });
        }

        [Fact]
        public void TheAgentsOffsiteClientStartsASessionAndCallsInItWithItsToken()
        {
            var username = "agent" + Guid.NewGuid().ToString("N").Substring(0, 6);
            CreateAccount(username, "Passw0rd!");
            string result = null;
            OnNewHost(RestHost, port =>
            {
                // 067's offsite copy, restore and retention open their session through 107's connection,
                // whose client comes from the program's configuration (App.config): it runs in a domain
                // of its own, as the test host has read another configuration before.
                var domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = typeof(OffsiteServerJobTests).Assembly.Location + ".config"
                });
                try
                {
                    domain.SetData("port", port);
                    domain.SetData("username", username);
                    OnOwnThread(() => domain.DoCallBack(AgentSession));
                    result = (string)domain.GetData("result");
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            });

            Assert.Equal("session started, installation id answered", result);
        }

        [Fact]
        public void RetentionJobRunsOnAnAccountsFolderLocation()
        {
            var username = "retention" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var folder = CreateAccount(username, "Passw0rd!");
            BackupLocation location;
            using (var uow = fixture.Factory.ConfigProvider.GetConfigUow(true))
            {
                location = uow.UserAccountLocations.GetBackupLocation(uow.UserAccounts.GetByUsername(username).ID);
            }

            // The worker schedules the active accounts' locations; a priority run (as after the free
            // space wizard) starts its cleanup job at once, which lists the location's realms in the store.
            new JobWorkerRetention(fixture.Factory).StartPriorityRetentionCleanup(location);

            var listed = System.IO.Path.Combine(folder, "TestConnection", "VMB9");
            for (var i = 0; i < 120 && !System.IO.Directory.Exists(listed); i++)
            {
                System.Threading.Thread.Sleep(500);
            }
            Assert.True(System.IO.Directory.Exists(listed));
        }

        [Fact]
        public void AccountsListedWithoutTheActiveOnlyFilterIncludeActiveOnes()
        {
            var username = "listed" + Guid.NewGuid().ToString("N").Substring(0, 6);
            CreateAccount(username, "Passw0rd!");
            using (var uow = fixture.Factory.ConfigProvider.GetConfigUow(true))
            {
                var id = uow.UserAccounts.GetByUsername(username).ID;
                Assert.Contains(uow.UserAccounts.Get(true, false, false), a => a.ID == id);
                Assert.Equal(id, uow.UserAccounts.Get(id, false)?.ID);
            }
        }

        [Fact]
        public void AGlobalWhoseValueIsEmptyIsUpdatedBySet()
        {
            var key = "global" + Guid.NewGuid().ToString("N");
            using (var uow = fixture.Factory.ConfigProvider.GetConfigUow())
            {
                uow.Globals.Set(new Lannoto.Contracts.Data.Config.Global { Key = key, Value = "" });
                uow.Globals.Set(new Lannoto.Contracts.Data.Config.Global { Key = key, Value = "set" });
                Assert.Equal("set", uow.Globals.Get(key).Value);
            }
        }

        [Fact]
        public void AHostLinkWithoutABackupLocationIsListedForItsAccount()
        {
            using (var uow = fixture.Factory.ConfigProvider.GetConfigUow())
            {
                var host = new ReplicationHostDei { HostType = HostType.HyperV, HostAddress = "10.0.0.9", HostLabel = "replica", Cluster = new ClusterDei() };
                uow.ReplicationHosts.Create(host);
                var accountId = Guid.NewGuid().ToString();
                uow.AccountHostLinks.Link(accountId, host.Id, true);

                Assert.Equal(host.Id, Assert.Single(uow.AccountHostLinks.GetByAccountId(accountId)).ReplicatonHostId);
                Assert.Contains(uow.AccountHostLinks.Get(), link => link.AccountId == accountId);
            }
        }

        [Fact]
        public void DedupKeepAliveCheckIntervalHasADefaultWithoutAnOverrideFile()
        {
            var configuration = new Lannoto.Providers.Deduplication.Providers.ConfigurationProvider(fixture.Factory.ProfileFolderProvider, fixture.Factory.DefaultLogger);

            Assert.Equal(TimeSpan.FromMinutes(1), configuration.DedupCheckKeepAliveInterval);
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
        private string CreateAccount(string username, string password)
        {
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OffsiteServer.Tests", username);
            System.IO.Directory.CreateDirectory(folder);
            var helper = fixture.Factory.AosServiceHelper;
            var drive = helper.GetDriveList().OrderByDescending(d => d.Directory?.Length ?? 0).First(d => folder.StartsWith(d.Directory ?? "/"));
            helper.CreateAccount(new AccountBrief
            {
                Username = username, Password = password, DisplayName = "Customer",
                BackupLocation = new BackupLocationBrief { Id = Guid.NewGuid().ToString(), LocationType = Enums.LocationType.Local, Directory = folder, DeviceId = drive.DeviceId, VolumeSerialNumber = drive.VolumeSerialNumber }
            });
            return folder;
        }

        private ServiceHost RestHost(int port) =>
            RestServiceFactory.BuildService(new OffsiteServerRestService(fixture.Factory, 36000), fixture.Factory, "OffsiteServerRestService", IPAddress.Loopback, port);

        // Mono's net.tcp listener at times stops taking connections, or takes one and never serves it,
        // which leaves a client waiting for the answer to its preamble without end: the host is then
        // aborted, the waiting call with it (OnOwnThread), and the calls are made on a new host.
        private static void OnNewHost(Func<int, ServiceHost> open, Action<int> calls)
        {
            for (var attempt = 1; ; attempt++)
            {
                var port = FreePort();
                ServiceHost host = null;
                OnOwnThread(() => host = open(port));
                var stuck = false;
                try
                {
                    OnOwnThread(() => calls(port), () => { stuck = true; host.Abort(); });
                    return;
                }
                catch (Exception) when (stuck && attempt < 3)
                {
                }
                finally
                {
                    host.Abort();
                }
            }
        }

        // Mono's WCF leaves transaction scopes on the threads that open hosts and call services,
        // which later SQLite connections on those threads would meet: they run on a thread of their own.
        // Without whileWaiting, a thread still running after 60 s is aborted (a call that waits on a
        // connection the host never serves does not end of itself).
        private static void OnOwnThread(Action action, Action whileWaiting = null)
        {
            Exception error = null;
            var thread = new System.Threading.Thread(() =>
            {
                try { action(); } catch (Exception e) { error = e; }
            });
            thread.Start();
            while (!thread.Join(TimeSpan.FromSeconds(60)))
            {
                if (whileWaiting == null)
                {
                    thread.Abort();
                }
                else
                {
                    whileWaiting();
                }
            }
            if (error != null)
            {
                throw new Exception("Failed on its own thread", error);
            }
        }

        private sealed class LatestMappingPath : Castle.DynamicProxy.IInterceptor
        {
            private readonly string path;

            public LatestMappingPath(string path)
            {
                this.path = path;
            }

            public void Intercept(Castle.DynamicProxy.IInvocation invocation)
            {
                invocation.ReturnValue = new Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication.ReplicationGetLatestMappingPathResponse(path, 0);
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
