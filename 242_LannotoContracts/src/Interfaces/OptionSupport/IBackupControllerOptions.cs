/*
 * Backup tuning values: VHD merge waits, block size bounds, several phase timeouts, the highest
 * supported VM config version and an inline retention switch.
 */
using System;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IBackupControllerOptions : IOptions
    {
        TimeSpan MergeVhdWaitTimeoutDefault { get; }
        /// <summary>
        /// CDP has its own merge wait, separate from the default one.
        /// </summary>
        TimeSpan MergeVhdWaitTimeoutCdp { get; }
        TimeSpan TimeInBetweenMilestones { get; }
        /// <summary>
        /// Block sizes are plain ints, and the contract gives no unit.
        /// </summary>
        int MinBlockSize { get; }
        int MaxBlockSize { get; }
        TimeSpan SelectRealmTimeout { get; }
        TimeSpan EndSecondaryBackupTimeout { get; }
        TimeSpan BackupLocationSizeCalculationTimeout { get; }
        TimeSpan RemoteSecondaryEndDoWorkTimeout { get; }
        decimal MaxSupportedVmConfigVersion { get; }
        bool SkipInlineRetention { get; }
    }
}
