namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    /// <summary>
    /// Not a data contract; Pending is value 0 and the default.
    /// </summary>
    public enum OperationControllerStatus
    {
        Pending,
        Processing,
        Processed,
        Paused,
        // Appended for the MSP client (294), which names them.
        CancellationRequested,
        Running,
        PausedWaitingMoreDataBlocks,
        Initialising,
        // The job handler's (281) names for a controller that has started its work.
        StartedWithAuth = Running,
        StartedWithoutAuth = Processing,
        // The offsite server library's (264) names.
        Ready = Pending,
        Busy = Running,
        Completed = Processed,
        Preparing = Initialising,
        NoJobsRunning = 8
    }
}
