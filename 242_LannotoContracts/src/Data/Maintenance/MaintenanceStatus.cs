namespace Lannoto.Contracts.Data.Maintenance
{
    /// <summary>
    /// Members are numbered implicitly from Idle = 0 to Completed = 5. Inserting a member shifts
    /// every later number.
    /// </summary>
    public enum MaintenanceStatus
    {
        Idle,
        Preparing,
        Waiting,
        Executing,
        Aborting,
        Completed,
        // The names each side of a maintenance routine uses for the same stages: the agent
        // (Starting, Running, Unblocking) and the backup agent (None .. MaintenanceCompleted).
        // Both sides exchange and compare these values, so they share the numbers above.
        None = Idle,
        Starting = Preparing,
        Running = Executing,
        Unblocking = Aborting,
        MaintenancePending = Preparing,
        MaintenanceWaiting = Waiting,
        MaintenanceExecuting = Executing,
        MaintenanceCompleting = Aborting,
        MaintenanceCompleted = Completed
    }
}
