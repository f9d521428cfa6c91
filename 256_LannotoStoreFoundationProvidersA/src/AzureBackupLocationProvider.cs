/*
 * Reports Azure backup capacity as unbounded by returning long.MaxValue for both free and total
 * space.
 */
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    /// <summary>
    /// Defines the backup location provider.
    /// </summary>
    public class AzureBackupLocationProvider : IBackupLocationProvider
    {
        public long GetFreeSpace(out long totalSpace)
        {
            // Free and total space are equal, so any used-space figure derived from them is zero.
            totalSpace = long.MaxValue;
            return long.MaxValue;
        }
    }
}
