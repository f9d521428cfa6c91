/*
 * Endpoint manager time zone id and offset, both marked Required. Required rejects a null id, but
 * the short offset always has a value, zero if unset.
 */
namespace WelleRix.Contracts.Dto.EndpointApi
{
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;

    [DataContract]
    public class EndpointManagerTimeZone
    {
        [DataMember]
        [Required]
        public string TimeZoneId { get; set; }

        [DataMember]
        [Required]
        public short TimeZoneOffset { get; set; }
    }
}
