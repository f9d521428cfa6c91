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
        Completed
    }
}
