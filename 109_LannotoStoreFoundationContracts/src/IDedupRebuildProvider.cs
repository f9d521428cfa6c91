using System.Threading;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Restores the per-PPF metadata files of a backup location from the PPF headers.
    /// </summary>
    public interface IDedupRebuildProvider
    {
        /// <summary>Recreate all ppfMetadata files in the backup location;
        /// scan ppf files header and related ppfMetadata to find missing/corrupt files,
        /// recreate missing ppfMetadata files</summary>
        /// <param name="cancellationToken">A cancellation token to abort the operation</param>
        void Rebuild(CancellationToken cancellationToken);
    }
}
