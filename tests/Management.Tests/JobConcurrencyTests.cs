using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Management.Job.Handler;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Xunit;
using System.IO;
using System.Runtime.Serialization;

namespace Management.Tests
{
    /// <summary>
    /// The job handler's rules for whether a queued job may start now: which jobs run one after
    /// another, and how many may run at once on a host.
    /// </summary>
    public class JobConcurrencyTests
    {
        private static Job JobOf(JobOperationType operationType, string vm, string host, HostType hostType = HostType.HyperV, int hostMax = 2)
        {
            return new Job
            {
                ID = vm + "-" + operationType,
                JobType = new JobType { OperationType = operationType },
                VirtualMachineSystemId = vm,
                VirtualMachineDbId = vm,
                HostId = host,
                HostType = hostType,
                HostMaxConcurrency = hostMax,
                HostMaxOffsiteConcurrency = hostMax
            };
        }

        private static IJobManager Running(params Job[] jobs)
        {
            return Stub.Of<IJobManager>((method, args) => method.Name == nameof(IJobManager.GetActiveJobList) ? jobs.ToList() : null);
        }

        [Fact]
        public void BackupsOfOneMachineRunOneAfterAnotherWhileItsOffsiteCopyMayRunBeside()
        {
            var provider = new JobConcurrencyProvider();

            var backup = provider.GetConcurrencyIdentifier(JobOf(JobOperationType.Backup, "vm-1", "host-1"));

            Assert.Equal(backup, provider.GetConcurrencyIdentifier(JobOf(JobOperationType.Backup, "vm-1", "host-1")));
            Assert.NotEqual(backup, provider.GetConcurrencyIdentifier(JobOf(JobOperationType.OffsiteCopy, "vm-1", "host-1")));
            Assert.NotEqual(backup, provider.GetConcurrencyIdentifier(JobOf(JobOperationType.Backup, "vm-2", "host-1")));
        }

        [Fact]
        public void HostAtItsLimitForAnOperationHoldsBackAnotherOfThatOperationOnly()
        {
            var provider = new JobConcurrencyProvider();
            var jobManager = Running(JobOf(JobOperationType.Backup, "vm-1", "host-1"), JobOf(JobOperationType.Backup, "vm-2", "HOST-1"));

            Assert.True(provider.MaxConcurrencyReached(JobOf(JobOperationType.Backup, "vm-3", "host-1"), jobManager, null));
            Assert.False(provider.MaxConcurrencyReached(JobOf(JobOperationType.Backup, "vm-3", "host-1", hostMax: 3), jobManager, null));
            Assert.False(provider.MaxConcurrencyReached(JobOf(JobOperationType.Restore, "vm-3", "host-1"), jobManager, null));
            Assert.False(provider.MaxConcurrencyReached(JobOf(JobOperationType.Backup, "vm-3", "host-2"), jobManager, null));
        }

        [Fact]
        public void VmwareJobsAreCappedAcrossAllHosts()
        {
            var provider = new JobConcurrencyProvider();
            var active = Enumerable.Range(0, 5).Select(i => JobOf(JobOperationType.Backup, "vm-" + i, "esx-" + i, HostType.VmWare, 10)).ToArray();
            var next = JobOf(JobOperationType.Backup, "vm-9", "esx-9", HostType.VmWare, 10);

            Assert.True(provider.MaxConcurrencyReached(next, Running(active), null));

            provider.SetMaxVmwareConcurrency(6);
            Assert.False(provider.MaxConcurrencyReached(next, Running(active), null));
        }

        [Fact]
        public void HostLimitWithoutAHostRecordDependsOnTheJob()
        {
            var provider = new JobConcurrencyProvider();

            Assert.Equal(1, provider.GetHostMaxConcurrency(JobOf(JobOperationType.OffsiteCopy, "vm-1", null), null));
            Assert.Equal(4, provider.GetHostMaxConcurrency(JobOf(JobOperationType.Backup, "vm-1", null), null));

            var container = JobOf(JobOperationType.InstantBoot, "vm-1", null);
            Assert.Equal(4, provider.GetHostMaxConcurrency(container, null));
            container.HostOperatingSystem = HostOperatingSystemType.Container;
            Assert.Equal(1, provider.GetHostMaxConcurrency(container, null));
        }

        [Fact]
        public void PhysicalServerHostWithoutALimitTravelsWithTheDefaultLimit()
        {
            var host = new HostBase { ID = "host-1", HostType = HostType.PhysicalServer };
            var serializer = new DataContractSerializer(typeof(HostBase));

            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, host);
                stream.Position = 0;
                Assert.Equal(4, ((HostBase)serializer.ReadObject(stream)).MaxConcurrency);
            }
        }
    }
}
