/*
 * Transit details that add a volume bitmap to the inherited heartbeat timestamp.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS.VolumeBitmapStoreTransmitter
{
    [DataContract]
    public class GetTransitDetails : BaseTransitDetails
    {
        [DataMember]
        public VolumeBitmap VolumeBitmap { get; set; }
    }
}
