using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Xunit;

namespace MspClient.Tests
{
    /// <summary>
    /// The host's offsite copy status that the portal shows is judged only on the offsite slots a VM has.
    /// </summary>
    public class HostStatusTests
    {
        [Fact]
        public void OffsiteStatusJudgesOnlyTheSlotsAVmHas()
        {
            // No offsite pools, only an old second-copy time left over: nothing is stale.
            var noPools = new VirtualMachineSummary { LastSecondOffsiteCopyTime = DateTime.Now.AddHours(-72) };
            noPools.BackupLocationsSummary.SecondaryBackupLocationPoolIds = new List<string>();
            Assert.Equal(OffsiteCopyStatus.Healthy, HostHelper.GetOffsiteCopyStatus(new[] { noPools }));

            // One slot set, whose copy ran and failed without warnings: neither NeverRun nor Warnings.
            var oneSlot = new VirtualMachineSummary { FirstOffsiteBackupLocationPoolId = "pool1", LastOffsiteCopyLocation = "loc1", LastOffsiteCopyResult = BaseResult.Failed };
            oneSlot.BackupLocationsSummary.SecondaryBackupLocationPoolIds = new List<string> { "pool1" };
            Assert.Equal(OffsiteCopyStatus.Unknown, HostHelper.GetOffsiteCopyStatus(new[] { oneSlot }));
        }
    }
}
