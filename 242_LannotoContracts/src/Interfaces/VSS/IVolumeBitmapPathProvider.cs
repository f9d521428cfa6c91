/*
 * Declares mapping a VolumeSnapshotDetail to a bitmap file path.
 */
using Lannoto.Contracts.Data.VSS;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVolumeBitmapPathProvider
    {
        string GetBitmapPath(VolumeSnapshotDetail volumeSnaphot);
    }
}
