/*
 * Shared base whose LastHeartbeat timestamp is inherited by the get and save transit detail
 * contracts.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS.VolumeBitmapStoreTransmitter
{
    [DataContract]
    public class BaseTransitDetails
    {
        [DataMember]
        public DateTime LastHeartbeat { get; set; }
    }
}
