/*
 * Named stages of a backup operation; SecondaryBackupProgress reports one of these and uses it to
 * decide whether an abort is allowed.
 */
namespace Lannoto.Store.Operation.Essential.Contracts.Progress
{
    public enum ProgressState
    {
        Starting = 0,
        Connecting = 1,
        TransferringData = 2,
        BlockTransferComplete = 3,
        CheckingChangeData = 4,
        WaitingForRetention = 5,
        WaitingForHealthMonitor = 6,
        WaitingForExclusiveOperation = 7,
        Rebuild = 8,
        RebuildCheck = 9,
        RebuildWait = 10,
        Completing = 11,
        OperationComplete = 12,
        /// <summary>
        /// Members from here on have no explicit value, so they continue from 12: Connecting2 is
        /// 13, and so on up to DeletingOlderAosVersions at 22.
        /// </summary>
        Connecting2,
        Uploading,
        Synchronizing,
        PreallocatingSpaceOffsite,
        Received,
        OffsiteVerificationAllocatingSpace,
        OffsiteVerificationGeneratingVolumeProofs,
        OffsiteVerificationVerifyingVolumeProofs,
        GettingAvailableVersions,
        DeletingOlderAosVersions
    }
}
