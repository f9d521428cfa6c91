/*
 * Outcome of a ground-layer operation, counted from InProgress = 0 up to Unspecified = 12.
 */
namespace Lannoto.Store.Contracts
{
    public enum GroundLayerOperationStatus
    {
        InProgress,
        Success,
        Fail,
        Warning,
        Postponed,
        OperationError,
        Cancelled,
        BackupTargetBusy,
        ScheduledOperationTimeOver,
        PartialSucceed,
        StorageFailure,
        EntityNotFound,
        Unspecified,
        // The offsite server library's (264) names.
        Completed = Success,
        /// <summary>
        /// Each alias shares its target's value, so Completed, Successful and Success are equal and
        /// a switch can't list more than one of them as case labels.
        /// </summary>
        Successful = Success,
        Failed = Fail,
        InternalError = OperationError,
        OperationStarted = InProgress,
    }
}
