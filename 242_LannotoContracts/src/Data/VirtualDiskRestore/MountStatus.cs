namespace Lannoto.Contracts.Data.VirtualDiskRestore
{
    /// <summary>
    /// Values are implicit, with Mounting as 0, so an unset status reads as Mounting.
    /// </summary>
    public enum MountStatus
    {
        Mounting,
        Mounted,
        Failed
    }
}
