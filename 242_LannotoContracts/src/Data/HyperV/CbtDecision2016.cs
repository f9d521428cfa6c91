namespace Lannoto.Contracts.Data.HyperV
{
    /// <summary>
    /// This is the variant used with RCT-based change tracking.
    /// </summary>
    public enum CbtDecision2016
    {
        FullBackup,
        FullAllocated,
        ScanFull,
        ScanAllocated,
        Rct,
        None,
        // The Hyper-V RCT backup controller's (254) decisions per disk: a full copy of the active
        // (allocated) areas or of the whole disk, first, when the previous change id is invalid or
        // after a failed incremental; an RCT incremental; change tracking switched off.
        FullToActive,
        FullOnly,
        FullToActive_PrevChangeIdInvalid,
        FullOnly_PrevChangeIdInvalid,
        Incremental,
        FullToActive_IncrementalFail,
        FullOnly_IncrementalFail,
        Off
    }
}
