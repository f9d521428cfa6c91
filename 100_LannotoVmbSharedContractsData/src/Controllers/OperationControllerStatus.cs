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
    }
}
