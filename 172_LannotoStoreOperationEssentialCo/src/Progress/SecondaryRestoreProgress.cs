/*
 * Restore stages, plus progress data that carries one and decides from it whether an abort is
 * allowed.
 */
using System;

namespace Lannoto.Store.Operation.Essential.Contracts.Progress
{

    /// <summary>
    /// The numbering starts again at 0, so these values do not line up with ProgressState, even
    /// where the names are the same.
    /// </summary>
    public enum RestoreProgressState
    {
        WaitingForRetention=0,
        WaitingForHealthMonitor = 1,
        WaitingForExclusiveOperation = 2,
        TransferringData = 3,
        HandshakeInProgress = 4,
        SwitchingToTelemetryProtocol = 5,
        TransferInProgress = 6,
        Processing = 7
    }

    public class SecondaryRestoreProgress : BaseProgress
    {
        public RestoreProgressState OperationState { get; set; }

        public override string ToString()
        {
            return base.ToString() + string.Format(", OperationState: {0}", OperationState);
        }
        
        public bool IsAbortAllowed()
        {
            switch (OperationState)
            {   
                // TransferringData is the only stage that permits an abort.
                case RestoreProgressState.TransferringData:
                    return true;

                case RestoreProgressState.WaitingForRetention:
                case RestoreProgressState.WaitingForHealthMonitor:
                case RestoreProgressState.WaitingForExclusiveOperation:
                    return false;

                // HandshakeInProgress, SwitchingToTelemetryProtocol, TransferInProgress and
                // Processing reach this point and throw instead of returning an answer.
                default:
                    throw new NotSupportedException(String.Format("Abort allowed unknown for {0}", OperationState));                    
            }
        }
    }
}
