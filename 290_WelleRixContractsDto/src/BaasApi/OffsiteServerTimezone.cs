/*
 * Offsite server time zone as an id string plus an offset held in a short.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.BaasApi
{
    [DataContract]
    public class OffsiteServerTimezone
    {
        [DataMember]
        public string OffsiteServerTzId { get; set; }

        [DataMember]
        public short OffsiteServerTzOffset { get; set; }
    }
}
