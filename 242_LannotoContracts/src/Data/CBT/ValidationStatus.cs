namespace Lannoto.Contracts.Data.CBT
{
    /// <summary>
    /// There is no DataContract, so any serialization uses member names or the implicit numbers 0
    /// to 13. Insert new members only at the end.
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
        VmIsOnButChangeSetEmpty,
        // The Hyper-V CBT changeset provider's (292) names: the same outcomes under the names of
        // its generation, and two of its own (the previous changeset is not in the drive's index;
        // the VM's uptime no longer matches that of the changeset).
        ChangeSetUnavailable,
        VmUptimeChanged,
        Available = Healthy,
        GenericError = Error,
        FilterNotExecuted = CbtDriverError,
        SystemTimeChanged = SystemTimeChange,
        VmIsOffOrdCreated = VmIsPoweredOff,
        VmIsOnButEmptyClosedChangesets = VmIsOnButChangeSetEmpty,
        CsvedUnsupportedSettings = CsvRedirection,
        VmIsReplicaDestination = ReplicaVm,
        ChangeSetDeleted = ChangesetAlreadyDeleted
    }
}
