using System;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Xunit;

namespace OffsiteServer.Tests
{
    /// <summary>
    /// The retention an offsite copy runs when the next copy arrives (RemoteSecondaryBackupController's
    /// inline retention): the policy's days and no archive, over copies of the kinds the engine's
    /// backups carry.
    /// </summary>
    public class InlineRetentionTests
    {
        [Fact]
        public void ACopyOlderThanThePolicysDaysIsDropped()
        {
            var last = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
            var old = last.AddDays(-40);
            var previous = last.AddDays(-1);
            BackupHistory Copy(DateTime version, CdpBackupHistoryType kind) =>
                new BackupHistory(last, version) { BackupResult = BaseResult.Success, CdpBackupHistoryType = kind };
            var policy = new CutoffAndGfsRetentionPolicy(new RetentionSettings { BackupDaysToKeep = 30 });

            var versions = policy.ApplyPolicy(
                new[] { Copy(old, CdpBackupHistoryType.Scheduled), Copy(previous, CdpBackupHistoryType.Manual), Copy(last, CdpBackupHistoryType.CdpInterim) },
                last);

            Assert.Equal(new[] { old }, versions.DeleteVersionList);
            Assert.Contains(previous, versions.KeepVersionList);
            Assert.Contains(last, versions.KeepVersionList);
        }
    }
}
