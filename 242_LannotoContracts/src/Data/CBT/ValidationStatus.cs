namespace Lannoto.Contracts.Data.CBT
{
    /// <summary>
    /// There is no DataContract, so any serialization uses member names or the implicit numbers 0
    /// to 11. Insert new members only at the end.
    /// </summary>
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
        VmIsOnButChangeSetEmpty
    }
}
