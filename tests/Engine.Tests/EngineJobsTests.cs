using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The engine's jobs through its Web API, as a console signed in calls them.
    /// </summary>
    public class EngineJobsTests : IClassFixture<EngineFixture>
    {
        private readonly EngineFixture engine;

        public EngineJobsTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        [Fact]
        public void SignInIsRefusedForAnUnknownUser()
        {
            var answer = engine.Call("Connectivity/AttemptConnect",
                "{\"Type\":0,\"Domain\":\"\",\"Username\":\"engine-tests-nobody\",\"Password\":\"wrong\",\"RememberSettings\":false}");

            Assert.False((bool)answer["Success"]);
            Assert.Equal("ALTERR_USERINTERFACESERVICE_023", (string)answer["ErrorCode"]);
        }

        [Fact]
        public void FolderLocationIsAddedListedCheckedShrunkAndHasNoVersions()
        {
            string folder = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            var drive = engine.Data("FileExplorer/ListLogicalDrives", "null").First(d => (string)d["DeviceId"] == "/");
            var location = new JObject { ["LocationType"] = 1, ["DeviceId"] = "/", ["VolumeSerialNumber"] = drive["VolumeSerialNumber"], ["VolumeName"] = "/", ["Directory"] = folder, ["Priority"] = 1 };
            var pool = engine.Data("backuplocationpools/CreateBackupLocationPool",
                new JObject { ["PoolLabel"] = "engine-tests pool", ["IsPrimary"] = true, ["BackupLocations"] = new JArray(location), ["VirtualMachines"] = new JArray() }.ToString()).First();
            string poolId = (string)pool["Id"];
            location["Id"] = pool["BackupLocations"][0]["Id"];
            location["BackupLocationPoolId"] = poolId;
            try
            {
                Assert.Contains(engine.Data("backuplocationpools/allbackuplocationpools/false/false"), p => (string)p["Id"] == poolId && (string)p["BackupLocations"][0]["Directory"] == folder);

                var status = engine.Data("backuplocations/GetBackupLocationStatus", new JObject { ["backupLocationBrief"] = location, ["hostId"] = "" }.ToString());
                Assert.True((bool)status["ConnectionSuccess"]);
                Assert.True((long)status["FreeSpace"] > 0);

                Assert.Empty(engine.Data("Restore/GetRestoreInfoFromBackupLocation", new JObject { ["backupLocationBrief"] = location, ["selectedVirtualMachines"] = new JArray() }.ToString()));

                engine.Data("RdfShrink/StartRdfShrink/" + location["Id"]);
                Assert.Equal("ALTERR_USERINTERFACESERVICE_445", (string)engine.Call("RdfShrink/StartRdfShrink/" + Guid.NewGuid())["ErrorCode"]);
            }
            finally
            {
                engine.Data("backuplocationpools/DeletePoolById/" + poolId);
                Directory.Delete(folder, true);
            }
            Assert.DoesNotContain(engine.Data("backuplocationpools/allbackuplocationpools/false/false"), p => (string)p["Id"] == poolId);
        }

        [Fact]
        public void ScheduleIsSavedListedAndDeleted()
        {
            var saved = engine.Data("scheduling/CreateBackupSchedule",
                "{\"Label\":\"engine-tests\",\"PrimaryDays\":[\"6\"],\"SecondaryDays\":[],\"StartTime\":\"03:15:00\",\"ScheduleType\":\"ByWeekDay\",\"Enabled\":true,\"VirtualMachines\":[]}").First();
            string id = (string)saved["Id"];
            Assert.Equal("Saturdays at 03:15", (string)saved["Label"]);
            Assert.Contains(engine.Data("scheduling/GetBackupSchedules/false"), s => (string)s["Id"] == id);

            engine.Data("scheduling/UpsertBackupSchedules", "[{\"Id\":\"" + id + "\",\"MarkedForDeletion\":true,\"PrimaryDays\":[],\"SecondaryDays\":[],\"VirtualMachines\":[]}]");

            Assert.DoesNotContain(engine.Data("scheduling/GetBackupSchedules/false"), s => (string)s["Id"] == id);
        }

        [Fact]
        public void RetentionPoliciesAreListedAndASaveNeedsTheSecurityChallenge()
        {
            var policies = engine.Data("retention/GetAllAvailableRetentionPolicies");
            Assert.Contains(policies, p => (int)p["RetentionDays"] == 14 && (string)p["RetentionLabel"] == "2 str_weeks");
            Assert.Contains(policies, p => (int)p["RetentionDays"] == 0 && p["RetentionExtension"].Type == JTokenType.Null);

            string id = Guid.NewGuid().ToString();
            var answer = engine.Call("retention/UpsertNewRetentionPolicies",
                "{\"SecurityChallengeCredentials\":{\"Domain\":\"\",\"Username\":\"engine-tests-nobody\",\"Password\":\"wrong\"},\"RetentionPolicyBriefs\":[{\"Id\":\"" + id +
                "\",\"RetentionDays\":60,\"IsPrimary\":true,\"MarkedForEdit\":true,\"CanDelete\":true,\"VirtualMachines\":[]}]}");

            Assert.Equal("ALTERR_USERINTERFACESERVICE_172", (string)answer["ErrorCode"]);
            Assert.DoesNotContain(engine.Data("retention/GetAllAvailableRetentionPolicies"), p => (string)p["Id"] == id);
        }

        [Fact]
        public void NotificationSettingsDashboardAndReportsAnswer()
        {
            Assert.Equal(0, (int)engine.Data("NotificationSettings/GetNotificationSettings/0")["NotificationType"]);
            Assert.IsType<JArray>(engine.Data("Notification/GetLatestErrorNotifications"));
            Assert.Contains(engine.Data("Dashboard/DashboardShortcutStatus")["DashboardShortcuts"], s => (string)s["Text"] == "Add Host");

            string options = new JArray(new[] { "sEcho:1", "iDisplayStart:0", "iDisplayLength:10", "selectedHosts:", "unselectedHosts:", "columnMapping:", "operationTypes:", "timeStartedFrom:", "timeStartedTo:" }
                .Select(o => new JObject { ["name"] = o.Split(':')[0], ["value"] = o.Split(':')[1] })).ToString();
            var table = engine.Data("Reporting/GetArchivedOperations", new JObject { ["options"] = options, ["includeVmWare"] = true, ["includeHyperV"] = true, ["includeProxmox"] = true }.ToString());
            Assert.Equal("1", (string)table["sEcho"]);
            Assert.IsType<JArray>(table["aaData"]);
        }

        [Fact]
        public void CompressionChartOfAUtcDateRangeHoldsTheLocationsReplicationInIt()
        {
            // The chart sums the successful replications whose start is the latest backup's of
            // their location and machine (the history's SourceBackupLocationTimeStartedView).
            var history = ((Lannoto.Services.Agent.Worker.ServiceImplementation.AgentService)WebServerConfiguration.container.Resolve<IAgentService>()).ProviderFactory.ArchivedJobProvider;
            var location = new LocalBackupLocation { ID = Guid.NewGuid().ToString() };
            string jobId = Guid.NewGuid().ToString();
            var started = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);
            foreach (var type in new[] { JobOperationType.Backup, JobOperationType.Replication })
            {
                history.InsertComplete(new Job
                {
                    ID = jobId, JobType = new JobType { OperationType = type }, VirtualMachineSystemId = "engine-tests-vm",
                    OperationResult = new BaseOperationResult { JobResult = BaseResult.Success, TimeStarted = started, TimeEnded = started.AddMinutes(5) },
                    OperationRetrospective = new BackupRetrospective { BackedUpToLocation = location }
                });
            }
            string Range(string from, string to) => new JObject { ["DateFrom"] = from, ["DateTo"] = to, ["BackupLocationIds"] = new JArray(location.ID) }.ToString();
            try
            {
                Assert.Single(engine.Data("Dashboard/PlotCompression", Range("2026-03-10T00:00:00Z", "2026-03-11T00:00:00Z")));
                Assert.Empty(engine.Data("Dashboard/PlotCompression", Range("2026-03-11T00:00:00Z", "2026-03-12T00:00:00Z")));
            }
            finally
            {
                history.DeleteByJobId(jobId);
            }
        }

        [Fact]
        public void AutoConfigurationValuesAreRefusedWithoutASession()
        {
            Assert.True((bool)engine.Call("autoconfig/AutoConfigurationGetConfigValues")["Success"]);

            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true, UseCookies = false };
            using (var anonymous = new HttpClient(handler) { BaseAddress = new Uri("https://127.0.0.1:36110/api/") })
            {
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.GetAsync("autoconfig/AutoConfigurationGetConfigValues").Result.StatusCode);
            }
        }

        [Fact]
        public void LicenceKeyIsRefused()
        {
            Assert.Equal(4, (int)engine.Data("Licensing/GetLicenseOverview")["SummarySeverity"]);

            var answer = engine.Call("Licensing/AddPerpetualLicense", "\"AAAA-BBBB-CCCC-DDDD\"");

            Assert.False((bool)answer["Success"]);
            Assert.Equal("str_CannotUseLicenseKey_TheGivenKeyConfigurationIsInvalid", (string)answer["Data"]);
        }

        [Fact]
        public void RestSessionStartIsOpenedByTheAutoConfigurationAndRefusesAnUnknownUser()
        {
            // The engine's start step (AgentService.AutoConfigureHostEnvironment) asks the OS (here
            // a client OS: no host to create) and sets the global flag that opens the REST sign-in.
            using (var uow = WebServerConfiguration.container.Resolve<IConfig>().GetConfigUow(false))
            {
                uow.Globals.Set("AutoConfigureHostEnvironment", false);
                uow.SaveChanges();
            }
            object service = WebServerConfiguration.container.Resolve<IAgentService>();
            service.GetType().GetMethod("AutoConfigureHostEnvironment", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);

            var answer = engine.Call("rest/sessions/start", "{\"Domain\":\".\",\"Username\":\"engine-tests-nobody\",\"Password\":\"wrong\"}");

            Assert.False((bool)answer["Success"]);
            Assert.Equal("ALTERR_REST_003", (string)answer["ErrorCode"]);
        }

        [Fact]
        public void AutoConfigurationExclusionWithATrailingCommaKeepsTheOtherMachines()
        {
            object service = WebServerConfiguration.container.Resolve<IAgentService>();
            var machines = new List<VirtualMachineSummary> { new VirtualMachineSummary { VirtualMachineName = "web01" }, new VirtualMachineSummary { VirtualMachineName = "db01" } };
            var settings = new AutoConfigurationSettingsBrief { ExcludeSpecificNamesEnabled = true, ExcludeNames = "web," };

            var kept = (List<VirtualMachineSummary>)service.GetType().GetMethod("FilterOutAutoConfigVms", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { machines, settings });

            Assert.Equal(new[] { "db01" }, kept.Select(m => m.VirtualMachineName));
        }

        [Fact]
        public void RestHostsListTheConfiguredHostsByPlatform()
        {
            var config = WebServerConfiguration.container.Resolve<IConfig>();
            string id;
            using (var uow = config.GetConfigUow(false))
            {
                id = uow.Hosts.Create(new[] { new HostDei { HostName = "engine-tests-pve", HostLabel = "engine-tests pve", HostAddress = "engine-tests-pve", HostType = HostType.Proxmox } }, true, false).First().Id;
                uow.SaveChanges();
            }
            try
            {
                var proxmox = engine.Call("rest/hosts/" + engine.SessionToken + "/PROXMOX");
                Assert.True((bool)proxmox["Success"]);
                Assert.Contains(proxmox["Hosts"], h => (string)h["LannotoHostId"] == id && (string)h["LannotoHostLabel"] == "engine-tests pve");
                Assert.DoesNotContain(engine.Call("rest/hosts/" + engine.SessionToken + "/HYPERV")["Hosts"], h => (string)h["LannotoHostId"] == id);
            }
            finally
            {
                using (var uow = config.GetConfigUow(false))
                {
                    string clusterId = uow.Hosts.GetBase(id, true).ClusterId;
                    uow.Hosts.Delete(id);
                    uow.Clusters.Delete(clusterId);
                    uow.SaveChanges();
                }
            }
        }

        [Fact]
        public void AMachineWithResetFlagsMovingToAnotherPrimaryPoolIsListedForReset()
        {
            var summaries = ((Lannoto.Services.Agent.Worker.ServiceImplementation.AgentService)WebServerConfiguration.container.Resolve<IAgentService>()).ProviderFactory.VirtualMachineSummaryProvider;
            var config = WebServerConfiguration.container.Resolve<IConfig>();
            var host = new HostBase { ID = Guid.NewGuid().ToString(), ClusterId = Guid.NewGuid().ToString(), HostName = "engine-tests-hv", HostType = HostType.HyperV };
            var vm = new VirtualMachineDiscoveryIdentifier { ID = Guid.NewGuid().ToString(), HostId = host.ID, VirtualMachineSystemId = Guid.NewGuid().ToString(), VirtualMachineName = "engine-tests-vm" };
            string locationId = Guid.NewGuid().ToString();
            summaries.CreateVirtualMachineOnFirstConfigure(new Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> { [host] = new List<IVirtualMachineDiscoveryIdentifier> { vm } }, false);
            using (var uow = config.GetConfigUow(false))
            {
                uow.ResetFlags.Upsert(new ResetFlag { ClusterId = host.ClusterId, VirtualMachineSystemId = vm.VirtualMachineSystemId, BackupLocationId = locationId, ResetRequiredReason = ResetBackupReason.BlockSizeMismatch });
                uow.SaveChanges();
            }
            try
            {
                var machine = new JObject { ["ClusterId"] = host.ClusterId, ["VirtualMachineSystemId"] = vm.VirtualMachineSystemId, ["VirtualMachineName"] = vm.VirtualMachineName,
                    ["OffsiteLocationPoolSummaries"] = new JArray(new JObject { ["OffsiteLocationPoolId"] = Guid.NewGuid().ToString() }) };
                var pools = new JArray(new JObject { ["Id"] = Guid.NewGuid().ToString(), ["IsPrimary"] = true, ["VirtualMachines"] = new JArray(machine) });

                var answer = engine.Data("StartFromScratch/GetResetFlagsForChangeInPrimaryLocation", pools.ToString());

                Assert.Equal(vm.VirtualMachineSystemId, (string)Assert.Single(answer["Value"])["VirtualMachineSystemId"]);
                var flag = Assert.Single(answer["Key"]);
                Assert.Equal(vm.VirtualMachineName, (string)flag["VirtualMachineName"]);
                Assert.False(string.IsNullOrEmpty((string)flag["ResetReason"]));
            }
            finally
            {
                using (var uow = config.GetConfigUow(false))
                {
                    uow.ResetFlags.Delete(locationId);
                    uow.SaveChanges();
                }
                summaries.DeleteVirtualMachine(new ClusterVmIdentifier { ClusterId = host.ClusterId, VirtualMachineSystemId = vm.VirtualMachineSystemId }, false);
            }
        }

        [Fact]
        public void ASandboxRestoreToAnUnconfiguredHyperVHostKeepsItsDomainCredentials()
        {
            var brief = new JObject
            {
                ["SandboxRestoreType"] = "TestRestore", ["ScheduleType"] = "ByWeekDay", ["StartTime"] = "04:45:00", ["PrimaryDays"] = new JArray("2"), ["SecondaryDays"] = new JArray(),
                ["HostType"] = (int)HostType.HyperV, ["AutoDelayDays"] = 3, ["RestoreToUnconfiguredHostAddress"] = "engine-tests-hv-" + Guid.NewGuid().ToString("N"),
                ["RestoreToUnconfiguredHostName"] = "engine-tests-hv", ["RestoreToUnconfiguredDomain"] = "CORP", ["RestoreToUnconfiguredUsername"] = "backup", ["RestoreToUnconfiguredPassword"] = "secret"
            };
            string id = (string)engine.Data("SandboxRestore/CreateSandboxRestoreSetting", brief.ToString())["Id"];
            var saved = engine.Data("SandboxRestore/GetSandboxRestoreSetting/" + id);
            try
            {
                Assert.Equal("CORP", (string)saved["RestoreToUnconfiguredDomain"]);
                Assert.Equal("backup", (string)saved["RestoreToUnconfiguredUsername"]);
                Assert.Equal("secret", (string)saved["RestoreToUnconfiguredPassword"]);
            }
            finally
            {
                engine.Data("SandboxRestore/DeleteSandboxRestoreSetting", saved.ToString());
            }
        }
    }
}
