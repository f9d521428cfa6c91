/*
 * Declares storing a volume snapshot bitmap and combining bitmaps between a from and a to snapshot
 * set and volume snapshot.
 */
using Lannoto.Contracts.Data.VSS;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVolumeBitmapStore
    {
        void StoreBitmap(VolumeSnapshotDetail volumeSnapshot);
        VolumeBitmap CalculateCombinedBitmap(string fromSetSnapshotSystemId, string toSetSnapshotSystemId, string fromVolumeSnaphotSystemId, string toVolumeSnaphotSystemId);
    }
}
