using System;
using System.IO;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Data.Database;
using Lannoto.Providers.ReplicationSummary;
using Lannoto.Providers.ReplicationSummary.Helpers;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Xunit;

namespace Providers.Tests
{
    /// <summary>
    /// The replication summary kept by the offsite server: one row per replicated VM, updated
    /// from each replication job's result.
    /// </summary>
    public class ReplicationSummaryTests
    {
        private static ReplicationSummaryProvider NewProvider()
        {
            var details = new ConnectionStringDetails { DataSource = Path.Combine(Path.GetTempPath(), "replsummary-" + Guid.NewGuid() + ".db") };
            var database = new SqliteProvider(DefaultSources.Main);
            return new ReplicationSummaryProvider(database, new DataDefinitionBuilder(database, details), details);
        }

        private static SlimJob Job(BaseResult result)
        {
            return new SlimJob
            {
                ID = Guid.NewGuid().ToString(),
                HostId = "host-1",
                HostName = "hv01",
                HostLabel = "Hyper-V 01",
                ClusterId = "cluster-1",
                VirtualMachineSystemId = "vm-sys-1",
                VirtualMachineDbId = "vm-db-1",
                VmName = "web01",
                OperationResult = result,
                ReplicationTargetHostId = "target-1"
            };
        }

        [Fact]
        public void ReplicationJobResultsAreSummarisedPerVirtualMachine()
        {
            var provider = NewProvider();

            Assert.True(provider.InsertOperationDetailsAOS(Job(BaseResult.Success), "acme", "ACCOUNT-1", null, HostOperatingSystemType.WindowsServer2019, false));
            var summary = Assert.Single(provider.GetVirtualMachineReplicationSummary());
            Assert.Equal(ReplicationSummaryStatus.Success, summary.LastReplicationResult);
            Assert.Equal(BootStatus.NotAttached, summary.BootStatus);
            Assert.Equal("account-1", summary.ReplicationAosAccountId);
            Assert.Equal("web01", summary.VirtualMachineName);

            // A later job for the same VM updates the one row: an unknown result keeps the last
            // result, a failure replaces it.
            Assert.True(provider.InsertOperationDetailsAOS(Job(BaseResult.Unknown), "acme", "account-1", null, HostOperatingSystemType.WindowsServer2019, false));
            Assert.Equal(ReplicationSummaryStatus.Success, Assert.Single(provider.GetVirtualMachineReplicationSummary()).LastReplicationResult);

            Assert.True(provider.InsertOperationDetailsAOS(Job(BaseResult.Failed), "acme", "account-1", null, HostOperatingSystemType.WindowsServer2019, false));
            Assert.Equal(ReplicationSummaryStatus.Failed, Assert.Single(provider.GetVirtualMachineReplicationSummary()).LastReplicationResult);
        }

        [Fact]
        public void AnAttachedReplicaIsReportedAsAttachedWhateverTheResult()
        {
            var provider = NewProvider();

            provider.InsertOperationDetailsAOS(Job(BaseResult.Success), "acme", "account-1", null, HostOperatingSystemType.WindowsServer2019, true);

            Assert.Equal(ReplicationSummaryStatus.VmAttached, Assert.Single(provider.GetVirtualMachineReplicationSummary()).LastReplicationResult);
        }

        [Fact]
        public void AJobWithoutHostOrMachineIdIsNotRecorded()
        {
            var provider = NewProvider();
            var job = Job(BaseResult.Success);
            job.HostId = "";

            Assert.False(provider.InsertOperationDetailsAOS(job, "acme", "account-1", null, HostOperatingSystemType.WindowsServer2019, false));
            Assert.Empty(provider.GetVirtualMachineReplicationSummary());
        }

        [Fact]
        public void TheHostOperatingSystemTypeIsReadBackAsStored()
        {
            var provider = NewProvider();
            provider.InsertOperationDetailsAOS(Job(BaseResult.Success), "acme", "account-1", null, HostOperatingSystemType.WindowsServer2019, false);

            Assert.Equal(HostOperatingSystemType.WindowsServer2019, Assert.Single(provider.GetReplicationInfrastructureSummary()).HostOperatingSystemType);
        }
    }
}
