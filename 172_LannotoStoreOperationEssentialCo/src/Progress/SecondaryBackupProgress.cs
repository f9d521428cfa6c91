/*
 * Adds a backup stage to the counts from BaseProgress. The stage is appended to the text output,
 * and it decides whether the operation may be aborted.
 */
using System;

namespace Lannoto.Store.Operation.Essential.Contracts.Progress
{
    public class SecondaryBackupProgress : BaseProgress
    {
        public ProgressState OperationState { get; set; }

        public override string ToString()
        {
            return base.ToString() + string.Format(", OperationState: {0}", OperationState);
        }

        public bool IsAbortAllowed()
        {
            // The answer depends only on OperationState, not on the Current or Total counts.
            switch (OperationState)
            {   
                // Abort is allowed only in these two stages.
                case ProgressState.TransferringData:
                case ProgressState.CheckingChangeData:
                    return true;

                case ProgressState.Starting:
                case ProgressState.Connecting:
                case ProgressState.BlockTransferComplete:
                case ProgressState.WaitingForRetention:
                case ProgressState.WaitingForHealthMonitor:
                case ProgressState.WaitingForExclusiveOperation:
                case ProgressState.Rebuild:
                case ProgressState.RebuildCheck:
                case ProgressState.RebuildWait:
                case ProgressState.Completing:
                case ProgressState.OperationComplete:
                case ProgressState.Connecting2:
                    return false;

                // Stages not listed above, Uploading (14) through DeletingOlderAosVersions (22) or
                // any cast value outside the enum, throw here instead of returning false.
                default:
                    throw new NotSupportedException(String.Format("Abort allowed unknown for {0}", OperationState));                    
            }
        }
    }
}
