namespace Lannoto.Contracts.Data.Controllers
{
    /// <summary>
    /// There are no serialization attributes. Pending is 0 and so is the default.
    /// </summary>
    public enum OperationControllerStatus
    {
        Pending,
        Processing,
        Processed,
        Paused,
        // Appended for the MSP configuration provider, which skips cancelled operations.
        Cancelled,
        // The controllers' states (Lannoto.Vmb.SharedContracts' OperationControllerStatus, same numbers), which the offsite server's job workers (264) report in a ProgressContainer.
        CancellationRequested = Cancelled,
        Running = 5,
        PausedWaitingMoreDataBlocks = 6,
        Initialising = 7,
        NoJobsRunning = 8,
        Preparing = Initialising,
        Ready = Pending,
        Busy = Running,
        Completed = Processed,
    }
}
