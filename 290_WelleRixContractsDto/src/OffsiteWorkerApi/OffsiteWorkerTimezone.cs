/*
 * Pairs a time zone id string with a short offset; this class fixes no unit for the offset.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.OffsiteWorkerApi
{
    [DataContract]
    public class OffsiteWorkerTimezone
    {
        [DataMember]
        public string OffsiteWorkerTzId { get; set; }

        [DataMember]
        public short OffsiteWorkerTzOffset { get; set; }
    }
}
