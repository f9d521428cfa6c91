/*
 * Maps a volume snapshot to the path of its bitmap file, placing files in subfolders named after
 * the first two characters of the snapshot ID with its hyphens removed.
 */
using System;

using Lannoto.Base.IO;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.VSS;


namespace Lannoto.Providers.Snapshot.Store
{
    public class VolumeBitmapPathProvider : IVolumeBitmapPathProvider
    {
        public const string VolumeBitmapExtension = ".altbmp";
        private readonly string baseFolder;


        public VolumeBitmapPathProvider(string baseFolder)
        {
            this.baseFolder = baseFolder;
        }


        public string GetBitmapPath(VolumeSnapshotDetail volumeSnaphot)
        {
            var systemId = volumeSnaphot.SystemId.Replace("-", string.Empty);
            // The length is checked before the extension is added, so the ID needs at least three
            // characters. For example, "ab-cd-ef" becomes "abcdef" and yields the parts
            // baseFolder, "ab" and "cdef.altbmp".
            if (systemId.Length < 3) { throw new ArgumentException($"Snaphot name too short: '{systemId}' (originally '{volumeSnaphot.SystemId}')"); }
            systemId += VolumeBitmapExtension;
            return Paths.CombineMultiple(this.baseFolder, systemId.Substring(0, 2), systemId.Substring(2));
        }
    }
}
