namespace Lannoto.Store.Contracts.Operations.Maintenance
{
    /// <summary>
    /// Keys for timing the steps of maintenance operations.
    /// </summary>
    public enum MaintenanceMetricKey
    {
        Operation, //Used for the total time of the operation itself, not necessarily for each PPF or during setup.
        RestrictingPPF,
        MergeLinkSolos,
        PurgeBlocks,
        UploadMetadataFiles,
        PPFOptimization, //This is for the entire PPFOptimizationOperation as a whole, not the optimization of any particular PPF frame.
        WaitForOngoingDataVerification,
        CleanupFiles,
        CountUnrefBlocks,
        PopulateUnrefBlocks,
        ReinsertUnrefBlocks,
        StartUntracking,
        UntrackBlocks,
        StopUntracking,
        PPFRemoveBlocks,
        PPFStatistics
    }
}
