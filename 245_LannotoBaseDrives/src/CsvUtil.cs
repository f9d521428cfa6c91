using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.Base.Drives
{
    /// <summary>
    /// Cluster shared volumes of this node: each is mounted as a folder under the system drive's
    /// ClusterStorage folder rather than at a drive letter.
    /// </summary>
    public static class CsvUtil
    {
        /// <summary>
        /// Volume GUID paths of the cluster shared volumes, each to the folder it is mounted on
        /// ("C:\ClusterStorage\Volume1"); keys compare without case when ignoreCase is set. Empty
        /// where the node has none (and outside Windows).
        /// </summary>
        public static Dictionary<string, string> GetCsvVolumeDriveLetterMapping(bool ignoreCase)
        {
            var result = new Dictionary<string, string>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return result;

            var clusterStorage = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "ClusterStorage");
            if (!Directory.Exists(clusterStorage)) return result;

            foreach (var mountFolder in Directory.GetDirectories(clusterStorage))
            {
                var volumeName = LocalDrives.GetVolumeGuidPath(mountFolder);
                if (volumeName != null && !result.ContainsKey(volumeName))
                {
                    result.Add(volumeName, mountFolder);
                }
            }

            return result;
        }
    }
}
