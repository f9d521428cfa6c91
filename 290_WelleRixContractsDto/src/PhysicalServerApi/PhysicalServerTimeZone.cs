/*
 * Pairs a time zone id with a short offset. Required on the short can never fail, since a value
 * type is never null and a missing member reads as 0.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerTimeZone
    {
        [DataMember]
        [Required]
        public string TimeZoneId { get; set; }

        [DataMember]
        [Required]
        public short TimeZoneOffset { get; set; }
    }
}
