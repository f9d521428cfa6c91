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
        None
    }
}
