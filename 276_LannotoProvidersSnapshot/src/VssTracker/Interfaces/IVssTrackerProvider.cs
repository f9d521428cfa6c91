/*
 * Creates what VolumeBitmapManager uses: a tracker comparing two volume snapshots, a per-file
 * change provider over an existing volume bitmap, and NTFS file identifiers.
 */
namespace Lannoto.Providers.Snapshot.VssTracker.Interfaces
{
    using System;
    using Lannoto.Providers.Snapshot.VssTracker.Data;

    public interface IVssTrackerProvider
    {
        IVssTracker CreateVssTracker(Guid from,
                                            Guid to,
                                            VssTrackerBlockSize blockSize);

        IVssFileCbtProvider CreateVssFileCbtProvider(
            Guid vssSnapshot,
            byte[] volumeBitmap,
            VssTrackerBlockSize blockSize);

        SystemFileIdentifier GetNtfsFileIdentifier(string path);
    }
}
