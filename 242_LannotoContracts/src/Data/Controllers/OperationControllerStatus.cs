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
        Cancelled
    }
}
