using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Contracts.Data.Activity;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Providers.Activity;
using Lannoto.Providers.Activity.Cache;
using Lannoto.Providers.BackupAgent.Settings;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Providers.Config.Backup.BackupTasks;
using Lannoto.Providers.Config.Backup.TaskParams;
using Lannoto.Providers.Config.Cache.Repositories;
using Lannoto.Providers.History.Cache.Errors;
using Lannoto.Providers.Overrides;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Castle.DynamicProxy;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Config.Backup;
using Xunit;
using ConfigSchema = Lannoto.Providers.Config.Helpers.Schema;
using ActivityStateRepository = Lannoto.Providers.Activity.Cache.Repositories.ActivityState;
using CacheBackupLocation = Lannoto.Contracts.Data.ConfigCache.BackupLocation;
using CacheBackupLocationPool = Lannoto.Contracts.Data.ConfigCache.BackupLocationPool;
using CacheVirtualMachine = Lannoto.Contracts.Data.ConfigCache.VirtualMachine;
using OperationControllerStatus = Lannoto.Contracts.Data.Controllers.OperationControllerStatus;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using VirtualMachineBackupSettings = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings;
using VmbConfig = Lannoto.Vmb.SharedContracts.Data.Config;

namespace Config.Tests
{
    internal static class Temp
    {
        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "cfg-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>The backup agent's configuration cache (201): loading a sync and reading it back.</summary>
    public class ConfigCacheTests
    {
        private static ConfigCacheDatabase Sync(string vmName)
        {
            var sync = new ConfigCacheDatabase();
            sync.BackupLocationPool.Add(new CacheBackupLocationPool { BackupLocationPoolId = "pool-1", Label = "Primary", IsPrimary = true, BackupLocation = new List<CacheBackupLocation>() });
            sync.VirtualMachine.Add(new CacheVirtualMachine
            {
                Id = "vm-1",
                HostId = "host-1",
                VirtualMachineName = vmName,
                VirtualMachineSystemId = "sys-1",
                BackupSettings = new VirtualMachineBackupSettings(),
                PrimaryBackupLocationPoolFk = "pool-1",
            });
            return sync;
        }

        [Fact]
        public void LoadedVirtualMachineIsReadBackWithItsPrimaryPool()
        {
            var cache = new ConfigCacheDatabase();
            new ConfigurationDatabaseLoader(cache).Load(Sync("web01"));

            var vm = new VirtualMachinesRead(cache).Get("VM-1");

            Assert.Equal("web01", vm.VirtualMachineName);
            Assert.Equal("pool-1", vm.PrimaryRepositoryPool.ID);
            Assert.Null(new VirtualMachinesRead(cache).Get("vm-2"));
        }

        [Fact]
        public void UpsertReplacesCollectionsThatArriveFilledAndKeepsThoseThatArriveEmpty()
        {
            var cache = new ConfigCacheDatabase();
            var loader = new ConfigurationDatabaseLoader(cache);
            loader.Load(Sync("web01"));

            var update = Sync("web02");
            update.BackupLocationPool.Clear();
            loader.Upsert(update);

            Assert.Equal("web02", new VirtualMachinesRead(cache).Get("vm-1").VirtualMachineName);
            Assert.Equal("pool-1", new BackupLocationPoolsRead(cache).Get("pool-1").ID);
        }

        [Fact]
        public void VirtualMachineReadBackKeepsItsImmutableOffsiteRetention()
        {
            var cache = new ConfigCacheDatabase();
            var sync = Sync("web01");
            sync.VirtualMachine[0].BackupSettings.SecondaryRetentionIsImmutable = true;
            new ConfigurationDatabaseLoader(cache).Load(sync);

            var vm = new VirtualMachinesRead(cache).Get("vm-1");

            Assert.True(vm.BackupSettings.SecondaryRetentionIsImmutable);
        }

        [Fact]
        public void SchedulesAreAllReadUnlessOnlyEnabledOnesAreAsked()
        {
            var cache = new ConfigCacheDatabase();
            var sync = Sync("web01");
            sync.BackupSchedule.Add(new Lannoto.Contracts.Data.ConfigCache.BackupSchedule { Id = "on", Enabled = true, VirtualMachineDbIds = new List<string>() });
            sync.BackupSchedule.Add(new Lannoto.Contracts.Data.ConfigCache.BackupSchedule { Id = "off", Enabled = false, VirtualMachineDbIds = new List<string>() });
            new ConfigurationDatabaseLoader(cache).Load(sync);

            var schedules = new BackupSchedulesRead(cache);

            Assert.Equal(new[] { "on", "off" }, schedules.Get(false).Select(s => s.ID));
            Assert.Equal(new[] { "on" }, schedules.Get(true).Select(s => s.ID));
        }
    }

    /// <summary>The configuration backup (189): the archive's checksum travels with it and is verified at the destination.</summary>
    public class ConfigBackupTests
    {
        [Fact]
        public void ChecksumTakenAtTheSourceAcceptsAnIdenticalCopyAndRefusesAChangedOne()
        {
            var folder = Temp.NewFolder();
            var source = Path.Combine(folder, "VellarelConfigBackup_2026_12_13_10_0_0.bak");
            File.WriteAllBytes(source, new byte[] { 1, 2, 3, 4, 5 });
            var log = new BlankLogProvider();

            IConfigBackupTaskParams parms = new ConfigBackupParameters { BakFullFileName = source };
            new CalculateCheckSumBackupTask().Run(ref parms, log);

            var copy = Path.Combine(folder, "copy.bak");
            File.WriteAllBytes(copy, new byte[] { 1, 2, 3, 4, 5 });
            ((ConfigBackupParameters)parms).BakFullFileName = copy;
            new VerifyCheckSumBackupTask().Run(ref parms, log);

            var changed = Path.Combine(folder, "changed.bak");
            File.WriteAllBytes(changed, new byte[] { 1, 2, 3, 4, 6 });
            ((ConfigBackupParameters)parms).BakFullFileName = changed;
            Assert.Throws<InvalidOperationException>(() => new VerifyCheckSumBackupTask().Run(ref parms, log));
        }

        [Fact]
        public void SourceBackupArchivesTheProfileDatabasesUnderADatedNameWithItsChecksum()
        {
            var profile = Temp.NewFolder();
            var paths = new Dictionary<string, string>
            {
                { "ProfileFolderParent", profile },
                { "ConfigDataFolder", Path.Combine(profile, "ConfigData") },
                { "ConfigDatabasePath", Path.Combine(profile, "ConfigData", "ConfigData.dat") },
                { "ErrorHistoryDatabasePath", Path.Combine(profile, "ConfigData", "ErrorHistory.dat") },
                { "JobHistoryDatabasePath", Path.Combine(profile, "ConfigData", "JobHistory.dat") },
                { "ReplicationSummaryDatabasePath", Path.Combine(profile, "ConfigData", "ReplicationSummary.dat") },
                { "VirtualMachineSummaryDatabasePath", Path.Combine(profile, "ConfigData", "VmSummary.dat") },
                { "ChartDatabasePath", Path.Combine(profile, "ConfigData", "Charts.dat") },
                { "DedupServiceFolderParent", Path.Combine(profile, "Dedup") },
                { "OverrideFolderParent", Path.Combine(profile, "Override") },
                { "TempFolder", Path.Combine(profile, "Temp") },
                { "ConfigBackupPath", Path.Combine(profile, "ConfigBackup") },
            };
            var database = new SqliteProvider(DefaultSources.Main);
            Directory.CreateDirectory(paths["ConfigDataFolder"]);
            Directory.CreateDirectory(paths["ConfigBackupPath"]);
            var config = new ConnectionStringDetails { DataSource = paths["ConfigDatabasePath"] };
            using (var context = database.GetContext(config, false))
            {
                context.CreateTableIfNotExists(ConfigSchema.Credential.TableName, ConfigSchema.Credential.Fields);
                context.CreateTableIfNotExists(ConfigSchema.ProtectedData.TableName, ConfigSchema.ProtectedData.Fields);
                context.Commit();
            }
            File.WriteAllText(paths["JobHistoryDatabasePath"], "job history");
            var folders = new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IProfileFolderProvider>(new PathInterceptor(paths));
            var provider = new ConfigBackupProvider(folders, null, null, database, null, new BlankLogProvider());

            var result = provider.BackupSourceConfig();

            Assert.True(result.ErrorMessage == null, result.ErrorMessage);
            Assert.Matches(@"^VellarelConfigBackup_\d{4}(_\d{1,2}){5}\.bak$", result.FileName);
            var archived = Path.Combine(paths["ConfigBackupPath"], result.FileName);
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                Assert.Equal(result.Checksum, md5.ComputeHash(File.ReadAllBytes(archived)));
            }
            Assert.False(Directory.Exists(paths["TempFolder"]) && Directory.EnumerateFileSystemEntries(paths["TempFolder"]).Any());
        }

        private class PathInterceptor : IInterceptor
        {
            private readonly Dictionary<string, string> paths;
            public PathInterceptor(Dictionary<string, string> paths) { this.paths = paths; }
            public void Intercept(IInvocation invocation)
            {
                string value;
                invocation.ReturnValue = paths.TryGetValue(invocation.Method.Name.Replace("get_", ""), out value) ? value : null;
            }
        }
    }

    /// <summary>The history cache's error repository (248): messages saved and listed as one summary row each.</summary>
    public class HistoryCacheTests
    {
        [Fact]
        public void SavedErrorsAreListedOncePerMessageWithTheirFirstItem()
        {
            var details = new ConnectionStringDetails { DataSource = Path.Combine(Temp.NewFolder(), "ErrorHistory.dat") };
            var repository = new ErrorRepositoryProvider(new SqliteProvider(DefaultSources.Main), details);

            var first = new ErrorMessage { JobId = "job-1", ErrorTime = DateTime.Now, VmName = "web01" };
            first.Items.Add(new ErrorMessageItem("ALTERR_BACKUP_001", false, new List<string> { "C:", "disk1" }));
            first.Items.Add(new ErrorMessageItem("ALTERR_BACKUP_002"));
            var second = new ErrorMessage { JobId = "job-2", ErrorTime = DateTime.Now, VmName = "db01" };
            second.Items.Add(new ErrorMessageItem("ALTERR_BACKUP_003"));
            var firstId = repository.Insert(first);
            repository.Insert(second);

            Assert.Equal(2, repository.CountAll());
            var summary = Assert.Single(repository.GetByJobId("job-1"));
            Assert.Equal(firstId, summary.Guid);
            var item = Assert.Single(summary.Items);
            Assert.Equal("ALTERR_BACKUP_001", item.ErrorCode);
            Assert.Equal(new[] { "C:", "disk1" }, item.ErrorParameters);

            repository.Delete(new List<string> { firstId });
            Assert.Equal("job-2", Assert.Single(repository.Get()).JobId);
        }
    }

    /// <summary>The history provider's audit trail (121): entries written since a query began are paged in.</summary>
    public class AuditTrailTests
    {
        [Fact]
        public void NewerEntriesArePagedInWithoutGaps()
        {
            var details = new ConnectionStringDetails { DataSource = Path.Combine(Temp.NewFolder(), "Audit.dat") };
            var audit = new Lannoto.Providers.History.Audit.AuditEntryProvider(new SqliteProvider(DefaultSources.Main), details);
            audit.End();
            audit.Insert(new Lannoto.Contracts.Data.Audit.AuditEntry { AuditId = "a1", MethodName = "Login" });
            var query = audit.BeginQuery();
            Assert.Single(audit.GetNext(query, out _));
            foreach (var id in new[] { "a2", "a3", "a4" })
            {
                audit.Insert(new Lannoto.Contracts.Data.Audit.AuditEntry { AuditId = id, MethodName = "Login" });
            }

            var firstPage = audit.GetNew(query, out _, 2);
            var secondPage = audit.GetNew(query, out _, 2);

            Assert.Equal(new[] { "a3", "a2", "a4" }, firstPage.Concat(secondPage).Select(e => e.AuditId).ToArray());
        }
    }

    /// <summary>The history provider's job archive (121): a finished job is written over its own row.</summary>
    public class JobArchiveTests
    {
        [Fact]
        public void AnUpdatedJobKeepsTheArchiveIdItWasInsertedWith()
        {
            var details = new ConnectionStringDetails { DataSource = Path.Combine(Temp.NewFolder(), "JobHistory.dat") };
            var history = new Lannoto.Providers.History.Jobs.ArchivedJobProvider(new SqliteProvider(DefaultSources.Main), details);
            var job = new Job { ID = Guid.NewGuid().ToString(), JobType = new JobType { OperationType = JobOperationType.Restore } };

            var archiveId = history.Insert(job);
            job.OperationResult = new Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult { JobResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success };

            Assert.Equal(archiveId, history.Update(job));
            Assert.Equal(archiveId, history.GetByJobId(job.ID).ID);
        }
    }

    /// <summary>The history provider's data verification store (121): a scan result saved for its backup location.</summary>
    public class DataVerificationTests
    {
        private static Lannoto.Providers.History.DataVerification.DataVerificationDatabaseProvider Provider()
        {
            var details = new ConnectionStringDetails { DataSource = Path.Combine(Temp.NewFolder(), "DataVerification.dat") };
            return new Lannoto.Providers.History.DataVerification.DataVerificationDatabaseProvider(new SqliteProvider(DefaultSources.Main), details, new Lannoto.Providers.Callbacks.CallbackProvider());
        }

        private static Job Cleanup(DateTime started, params Lannoto.Store.Contracts.AffectedEntity[] affected)
        {
            var result = new Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults.RetentionCleanupOperationResult
            {
                BackupLocation = new Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation { ID = "1", Description = "Local" },
                TimeStarted = started,
                TimeEnded = started.AddHours(1),
                AffectedEntities = affected.ToList()
            };
            return new Job { ID = Guid.NewGuid().ToString(), JobType = new JobType { OperationType = JobOperationType.RetentionCleanup }, OperationResult = result };
        }

        [Fact]
        public void AVirtualMachineReportedAfterAPhysicalMachineIsStored()
        {
            var provider = Provider();
            var range = (DateTime.UtcNow.AddDays(-1), DateTime.UtcNow);
            provider.UpsertBackupLocationVerificationStatus(Cleanup(DateTime.UtcNow,
                new Lannoto.Store.Contracts.AffectedEntity(new Lannoto.Store.Contracts.PhysicalMachineIdentifier("pm1", "customer"), range) { EntityName = "pm one" },
                new Lannoto.Store.Contracts.AffectedEntity(new Lannoto.Store.Contracts.VirtualMachineIdentifier("vm1", "cluster1"), range) { EntityName = "vm one" }));

            Assert.True(provider.CorruptionDetected());
        }
    }

    /// <summary>The history provider's sandbox restore record (121): a restore is saved with its files.</summary>
    public class SandboxRestoreHistoryTests
    {
        [Fact]
        public void AnUpdateRewritesOnlyTheChangedFile()
        {
            var details = new ConnectionStringDetails { DataSource = Path.Combine(Temp.NewFolder(), "SandboxRestore.dat") };
            var history = new Lannoto.Providers.History.SandboxRestore.SuccessfulSandboxRestoreProvider(new SqliteProvider(DefaultSources.Main), details, new BlankLogProvider());
            var restore = new Lannoto.Contracts.Data.Config.SuccessfulSandboxRestore { RestoredVirtualMachineName = "vm one" };
            restore.Files.Add(new Lannoto.Contracts.Data.Config.SuccessfulSandboxRestoreFile { FilePath = @"C:\vm\a.vhdx" });
            restore.Files.Add(new Lannoto.Contracts.Data.Config.SuccessfulSandboxRestoreFile { FilePath = @"C:\vm\b.vhdx" });
            history.Insert(restore);

            restore.Files[0].FilePath = @"C:\vm\c.vhdx";
            history.Update(restore);

            Assert.Equal(new[] { @"C:\vm\b.vhdx", @"C:\vm\c.vhdx" }, history.Get(restore.ID).Files.Select(f => f.FilePath).OrderBy(f => f));
        }
    }

    /// <summary>The history provider's virtual machine summary (121): machines asked for by cluster and system id.</summary>
    public class VirtualMachineSummaryTests
    {
        [Fact]
        public void AMachineOnARemovedHostIsLeftOutOfASelection()
        {
            var database = new SqliteProvider(DefaultSources.Main);
            var folder = Temp.NewFolder();
            var configDetails = new ConnectionStringDetails { DataSource = Path.Combine(folder, "ConfigData.dat") };
            var config = new Lannoto.Providers.Config.ConfigProvider(database, new Lannoto.Providers.Config.Helpers.DataDefinitionBuilder(database, configDetails), configDetails);
            config.CreateConfigSchema();
            var summary = new Lannoto.Providers.History.Summary.VirtualMachineSummaryProvider(database, new ConnectionStringDetails { DataSource = Path.Combine(folder, "Summary.dat") }, config,
                new Lannoto.Providers.History.Jobs.ArchivedJobProvider(database, new ConnectionStringDetails { DataSource = Path.Combine(folder, "JobHistory.dat") }),
                new Lannoto.Management.Scheduler.Handler.ScheduleSearcher(new BlankLogProvider()), null, null, null);
            summary.CreateVirtualMachineOnFirstConfigure(new Dictionary<VmbConfig.IHost, List<VmbConfig.IVirtualMachineDiscoveryIdentifier>>
            {
                { new VmbConfig.HostBase { ID = "host1", ClusterId = "cluster1" }, new List<VmbConfig.IVirtualMachineDiscoveryIdentifier> { new VmbConfig.VirtualMachineDiscoveryIdentifier { ID = "vm1", VirtualMachineSystemId = "sys1" } } },
                { new VmbConfig.HostBase { ID = "host2", ClusterId = "cluster1", Removed = true }, new List<VmbConfig.IVirtualMachineDiscoveryIdentifier> { new VmbConfig.VirtualMachineDiscoveryIdentifier { ID = "vm2", VirtualMachineSystemId = "sys2" } } }
            });

            var found = summary.Get(new List<VmbConfig.ClusterVmIdentifier>
            {
                new VmbConfig.ClusterVmIdentifier { ClusterId = "cluster1", VirtualMachineSystemId = "sys1" },
                new VmbConfig.ClusterVmIdentifier { ClusterId = "cluster1", VirtualMachineSystemId = "sys2" }
            });

            Assert.Equal(new[] { "vm1" }, found.Select(s => s.VirtualMachineId));
        }
    }

    /// <summary>The activity cache (271) and the processor (151) that keeps the managing agent's copy of it.</summary>
    public class ActivityTests
    {
        private static ProgressContainer Progress(string jobId, long current, long total = 100)
        {
            return new ProgressContainer
            {
                Job = new SlimJob { ID = jobId, EnqueueTime = DateTime.Now },
                Progress = new BaseProgressObject { Current = current, Total = total },
                Status = OperationControllerStatus.Processing,
            };
        }

        [Fact]
        public void KeepAliveReportsUnknownJobsAndStaleEntriesAreCleared()
        {
            var database = new ActivityStateDatabase();
            var state = new ActivityStateRepository(database);
            state.Upsert(Progress("job-1", 10));
            state.Upsert(Progress("job-2", 10));
            database.ActivityState["job-2"].LastModified = DateTime.UtcNow.AddMinutes(-5);

            List<string> missing;
            state.KeepAlive(new List<string> { "job-1", "job-3" }, out missing);
            var cleared = state.ClearStaleActivityState();

            Assert.Equal(new[] { "job-3" }, missing);
            Assert.Equal("job-2", Assert.Single(cleared).Job.ID);
            Assert.Equal("job-1", Assert.Single(state.Get()).Job.ID);
        }

        [Fact]
        public void ProcessorBroadcastsANewJobOnceAndThenKeepsItAlive()
        {
            var jobs = new FakeJobManager();
            jobs.Progress.Add(Progress("job-1", 10));
            var broadcast = new FakeBroadcast();
            var processor = new ActivityProcessor(broadcast, jobs, CacheProvider(), new BlankLogProvider());

            processor.Start();
            Thread.Sleep(11500);
            processor.Stop();

            Assert.Equal(new[] { "job-1" }, broadcast.Updated.Single().Select(x => x.Job.ID));
            Assert.True(broadcast.KeptAlive.Count >= 2);
            Assert.All(broadcast.KeptAlive, ids => Assert.Equal(new[] { "job-1" }, ids));
            Assert.Empty(broadcast.Replaced);
        }

        private static IDatabaseProvider<IActivityStateUow> CacheProvider()
        {
            var database = new ActivityStateDatabase();
            var uows = new Factory<IActivityStateUow>(() => new ActivityStateUow(new ActivityStateRepository(database)));
            return new ActivityStateDatabaseProvider(new Factory<IContext<IActivityStateUow>>(() => new ActivityStateContext(uows)));
        }

        private class Factory<T> : IBasicFactory<T>
        {
            private readonly Func<T> create;
            public Factory(Func<T> create) { this.create = create; }
            public T Create() { return create(); }
            public void Release(T instance) { }
        }

        private class FakeJobManager : IJobManager
        {
            public readonly List<ProgressContainer> Progress = new List<ProgressContainer>();
            public void Start() { }
            public void Stop() { }
            public void ProcessNext() { }
            public void AddJobs(List<Job> jobs) { }
            public IEnumerable<Job> GetActiveJobList() { return new List<Job>(); }
            public IEnumerable<Job> GetPendingJobList() { return new List<Job>(); }
            public IEnumerable<Job> GetJobList() { return new List<Job>(); }
            public IEnumerable<ProgressContainer> GetProgress() { return Progress.ToList(); }
            public void Abort(string jobId) { }
        }

        private class FakeBroadcast : IActivityBroadcast
        {
            public readonly List<List<ProgressContainer>> Replaced = new List<List<ProgressContainer>>();
            public readonly List<List<ProgressContainer>> Updated = new List<List<ProgressContainer>>();
            public readonly List<List<string>> KeptAlive = new List<List<string>>();
            public bool BroadcastReplace(List<ProgressContainer> progressContainers) { Replaced.Add(progressContainers); return true; }
            public bool BroadcastUpdate(List<ProgressContainer> progressContainers) { Updated.Add(progressContainers); return true; }
            public bool BroadcastRemove(List<ProgressContainer> progressContainers) { return true; }
            public bool BroadcastKeepAlive(List<string> jobIds, out List<string> missingJobIds) { KeptAlive.Add(jobIds); missingJobIds = new List<string>(); return true; }
        }
    }

    /// <summary>Backup agent settings (260) and override files (081).</summary>
    public class SettingsTests
    {
        [Fact]
        public void AgentSettingsAreFoundByServiceNameIgnoringCaseAndByPort()
        {
            var file = Path.Combine(Temp.NewFolder(), "BackupAgentConfiguration.json");
            File.WriteAllText(file, "[{\"InstalledServiceName\":\"Vellarel.VMBackup.SubAgent1\",\"Port\":36021},{\"InstalledServiceName\":\"Vellarel.VMBackup.SubAgent2\",\"Port\":36022}]");
            var provider = new BackupAgentSettingProvider(new BlankLogProvider(), file);

            Assert.Equal(36021, provider.GetStartupConfiguration("vellarel.vmbackup.subagent1").Port);
            Assert.Equal("Vellarel.VMBackup.SubAgent2", provider.GetStartupConfiguration(36022).InstalledServiceName);
            Assert.Null(provider.GetStartupConfiguration("other"));
        }

        [Fact]
        public void AuthenticationTokenIsStoredProtectedAndReadBack()
        {
            var folder = Path.Combine(Temp.NewFolder(), "Tokens");
            var file = Path.Combine(folder, "session.dat");
            var folders = new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IProfileFolderProvider>();
            var credentials = new ServiceCredentialManagement(new BlankLogProvider(), folders);

            credentials.SaveAuthenticationTokenToDisk(folder, file, "token-123");

            Assert.DoesNotContain("token-123", File.ReadAllText(file));
            Assert.Equal("token-123", credentials.GetAuthenticationTokenFromDisk(file));
            Assert.Equal(string.Empty, credentials.GetAuthenticationTokenFromDisk(Path.Combine(folder, "none.dat")));
        }

        [Fact]
        public void OverrideFileGivesItsNumberAndAMissingOrUnreadableFileGivesNull()
        {
            var folder = Temp.NewFolder();
            File.WriteAllText(Path.Combine(folder, "minutes.txt"), "30");
            File.WriteAllText(Path.Combine(folder, "bad.txt"), "soon");

            Assert.Equal(30, new Override<int?>(new BlankLogProvider(), Path.Combine(folder, "minutes.txt")).GetValue());
            Assert.Null(new Override<int?>(new BlankLogProvider(), Path.Combine(folder, "bad.txt")).GetValue());
            Assert.Null(new Override<int?>(new BlankLogProvider(), Path.Combine(folder, "none.txt")).GetValue());
        }
    }

    /// <summary>The configuration repositories (240) over a real database file.</summary>
    public class ConfigRepositoryTests
    {
        [Fact]
        public void DeletingGuestCredentialsOfAMachineThatHasNoneDeletesNothing()
        {
            var database = new SqliteProvider(DefaultSources.Main);
            var config = new ConnectionStringDetails { DataSource = Path.Combine(Temp.NewFolder(), "ConfigData.dat") };
            using (var context = database.GetContext(config, false))
            {
                context.CreateTableIfNotExists(ConfigSchema.VmwareGuestCredential.TableName, new List<FieldProperty>
                {
                    ConfigSchema.VmwareGuestCredential.VirtualMachineDbId,
                    ConfigSchema.VmwareGuestCredential.Username,
                    ConfigSchema.VmwareGuestCredential.PasswordFk
                });
                context.Commit();
            }

            using (var uow = new Lannoto.Providers.Config.ConfigUow(database, config, false))
            {
                Assert.Null(Record.Exception(() => uow.VmwareGuestCredentials.Delete("vm-1")));
            }
        }

        [Fact]
        public void AnUpdatedBackupAgentKeepsItsTokenProtectedAndReadable()
        {
            var database = new SqliteProvider(DefaultSources.Main);
            var config = new ConnectionStringDetails { DataSource = Path.Combine(Temp.NewFolder(), "ConfigData.dat") };
            new Lannoto.Providers.Config.ConfigProvider(database, new Lannoto.Providers.Config.Helpers.DataDefinitionBuilder(database, config), config).CreateConfigSchema();

            using (var uow = new Lannoto.Providers.Config.ConfigUow(database, config, false))
            {
                var id = uow.BackupAgents.Create(new Lannoto.Contracts.Data.Config.BackupAgent { Address = "hv01", Port = 36021, AuthenticationToken = "token-1" }).Id;
                var agent = uow.BackupAgents.Get(id);
                agent.Address = "hv02";
                uow.BackupAgents.Update(agent);
                agent.AuthenticationToken = "token-2";
                uow.BackupAgents.Update(agent);

                Assert.Equal("hv02", uow.BackupAgents.Get(id).Address);
                Assert.Equal("token-2", uow.BackupAgents.Get(id).AuthenticationToken);
                Assert.Equal(new[] { "token-2" }, uow.ProtectedDatas.Get().Select(p => p.Value));
            }
        }

        [Fact]
        public void AContextLeftUndisposedByAnotherThreadIsFinalizedWithoutError()
        {
            var config = new ConnectionStringDetails { DataSource = Path.Combine(Temp.NewFolder(), "ConfigData.dat") };
            IDatabaseContext context = null;
            var thread = new Thread(() => context = new SqliteProvider(DefaultSources.Main).GetContext(config, false));
            thread.Start();
            thread.Join();

            var finalizer = context.GetType().GetMethod("Finalize", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            Assert.Null(Record.Exception(() => finalizer.Invoke(context, null)));
        }
    }
}
