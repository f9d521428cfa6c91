/*
 * Lists the outcomes of a CBT validation; values run from 0 in declaration order, so reordering
 * members changes their numbers.
 */
namespace Lannoto.Vmb.SharedContracts.Data.CBT
{
    public enum ValidationStatus
    {
        Healthy,
        Migrated,
        Error,
        SystemTimeChange,
        CbtDriverError,
        ChangesetAlreadyDeleted,
        ServiceRestarted,
        VmIsPoweredOff,
        ChangeSetTooOld,
        CsvRedirection,
        ReplicaVm,
        VmIsOnButChangeSetEmpty,
    }
}
