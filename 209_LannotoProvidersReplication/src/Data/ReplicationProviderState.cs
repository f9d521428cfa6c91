namespace Lannoto.Providers.Replication.Data
{
    /// <summary>
    /// Invalid is the default value, so an unset state can be told apart from a real one.
    /// </summary>
    public enum ReplicationProgressState
    {
        Invalid,
        Started,
        Rollback,
        Transferring,
        Merging,
        Attached,
        Finished,
        Attaching,
        Detaching,
        Detached,
        Destroying
    }

    /// <summary>
    /// RESERVED holds the zero value so a default folder state never reads as a real state such as
    /// Clean.
    /// </summary>
    public enum VmFolderState
    {
        RESERVED, // UNSUPPORTED
        Clean,
        Updating,
        CopyingMapping,
        Merging,
        Renaming,
        Moving,
        Deleting,
        CreatingDelta,
        UpToDate,
        CorruptAttached,
        CorruptForAttach,
        // Set before the files of a new version are finalized (delta or whole-file mode), so an
        // interrupted finalization leaves a state other than Updating.
        PartiallyCommittedDelta,
        PartiallyCommittedFile
    }
}
