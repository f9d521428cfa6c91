namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Origin of the change ranges; None means no ranges are used.
    /// </summary>
    public enum ChangeRangeTypes
    {
        None = 0,
        Cbt = 1,
        ActiveAreas = 2,
        Full,
        Unsupported,
        Zeros,
        VmcDiffIn,
        WinChangeTracker,
        Exact,
        NoChangeTrackingData,
        NoIncrementalMarker,
        // Ranges of a file split into blocks along its FAT or NTFS file system's allocation.
        FatSplittedFileBlock,
        NtfsSplittedFileBlock,
        // The Hyper-V RCT backup controller's (254) name for the allocated (active) areas of a disk.
        Allocated = ActiveAreas,
    }
}
