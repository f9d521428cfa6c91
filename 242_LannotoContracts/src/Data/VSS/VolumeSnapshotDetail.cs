/*
 * Snapshot of one volume: its ids, owning snapshot set, volume and bitmap, plus a link to the
 * previous volume snapshot, so records form a chain walked through PreviousVolumeSnapshot.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS
{
    [DataContract]
    public class VolumeSnapshotDetail
    {
        [DataMember]
        public long Id;
      
        [DataMember]
        public string SystemId;

        [DataMember]
        public SetSnapshotDetail SetSnapshot;

        [DataMember]
        public VolumeDetail Volume;

        [DataMember]
        public VolumeSnapshotDetail PreviousVolumeSnapshot;

        [DataMember]
        public VolumeBitmap Bitmap;
    }
}
