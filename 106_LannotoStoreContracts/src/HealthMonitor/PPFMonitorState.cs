/*
 * Health-monitor states for a PPF; Default, being zero, is what an unset value reads as.
 */
namespace Lannoto.Store.Contracts.HealthMonitor
{
    public enum PPFMonitorState
    {
        Default,
        AwaitingFullScan,
        AwaitingScan,
        RebuildTriggered,
        DataVerificationScanTriggered,
        VerifyAllBlocks,
        DirtyShutdown,
        OK,
        Error
    }
}
