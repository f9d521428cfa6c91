/*
 * Declares building a volume bitmap at a given bit block size, reading a file system id, and
 * computing a file's changed ranges from a bitmap as a SortedList of long pairs.
 */
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.Logging;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVolumeBitmapManager
    {
        byte[] BuildVolumeBitmap(VolumeSnapshotDetail volumeSnapshot, ulong bitBlockSize, ILogProvider logger);

        string GetFileSystemId(string vssFilePath, ILogProvider logger);

        SortedList<long, long> CalculateCbtChanges(string vssFilePath, string currentVolumeSnapshotId, VolumeBitmap bitmap, string prevFileSystemId, out string currentFileSystemId, ILogProvider logger);
    }
}
