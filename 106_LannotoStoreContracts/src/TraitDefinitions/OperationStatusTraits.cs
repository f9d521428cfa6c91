/*
 * Status values for operation traces; InProgress is zero, so an unset status reads as in progress.
 */
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
	public enum OperationStatusTraits
	{
		InProgress,
		Success,
		Fail,
		Warning,
        Postponed,
        Disconnected,
        OperationError,
        Canceled,
        LockingError,
        BackupWindowReached,
        CompletedButRestoreBookedPPF,
        NotAttempted,
        Disposed,
        Pending,
        Abort
	}
}
