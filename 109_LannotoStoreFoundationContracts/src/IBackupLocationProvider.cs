namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Reports the space of one backup location.
    /// </summary>
    public interface IBackupLocationProvider
    {
        /// <summary>
        /// Returns the free bytes; totalSpace receives the size of the location.
        /// </summary>
        long GetFreeSpace(out long totalSpace);
    }
}
