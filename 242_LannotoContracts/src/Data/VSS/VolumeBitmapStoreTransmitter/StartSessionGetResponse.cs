/*
 * Response that opens a get session, carrying a GUID session id, a bits length as a long, and the
 * volume bitmap.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS.VolumeBitmapStoreTransmitter
{
    [DataContract]
    public class StartSessionGetResponse
    {
        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public long BitsLength { get; set; }

        [DataMember]
        public VolumeBitmap VolumeBitmap { get; set; }
    }
}
