namespace Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore
{
    /// <summary>
    /// Not a data contract; Mounting is 0 and the default.
    /// </summary>
    public enum MountStatus
    {
        Mounting,
        Mounted,
        Failed,
        // Appended for the backup agent (259), which closes every disk not in this state.
        NotMounted
    }
}
