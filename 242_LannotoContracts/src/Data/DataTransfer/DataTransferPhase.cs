namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// There is no explicit numbering. Insert new phases at the end if numeric values are stored or
    /// compared.
    /// </summary>
    public enum DataTransferPhase
    {
        PreparingFile,
        WorkingFile,
        SimpleCopy,
        SimpleRestore,
        SimpleCopyOffsite,
        SimpleRestoreOffsite,
        FullDelta,
        FullDeltaOffsite,
        Scanning,
        Delta,
        Rebuilding,
        DeltaCbt,
        RebuildingCbt,
        TransferringFile,
        RestoringFile,
        RestoringFileOffsite,
        FinalizingFile,
        VerifyingFile,
        ProcessingFile,
    }
}
