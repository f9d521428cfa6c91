/*
 * Transit details that add a volume snapshot detail to the inherited heartbeat timestamp.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS.VolumeBitmapStoreTransmitter
{
    [DataContract]
    public class SaveTransitDetails : BaseTransitDetails
    {
        [DataMember]
        public VolumeSnapshotDetail VolumeSnapshotDetail { get; set; }
    }
}
