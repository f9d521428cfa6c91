/*
 * Identifies a shadow copy by volume id, snapshot set and snapshot GUIDs, and source path.
 */
using System;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class ShadowCopyDetails
    {
        public string VolumeId;
        public Guid SnapshotSetId;
        public Guid SnapshotId;
        public string VssSourcePath;
    }
}
