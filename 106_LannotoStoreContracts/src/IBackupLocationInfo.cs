namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Interface for accessing additional properties of backup location provider
    /// </summary>
    public interface IBackupLocationInfo
    {
        /// <summary>
        /// Returns the total used size of the backup location
        /// </summary>
        long? GetBackupLocationUsedSize();
    }
}
