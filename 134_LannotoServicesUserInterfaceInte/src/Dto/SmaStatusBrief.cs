/*
 * Data contract carrying a brief licence status for one host: host and licence ids, an active
 * flag, a signed count of days left and a renewal URL.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SmaStatusBrief
    {
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string LicenseId { get; set; }
        [DataMember]
        public bool Active { get; set; }
        [DataMember]
        public int DaysLeft { get; set; }
        [DataMember]
        public string RenewalUrl { get; set; }
    }
}
