/*
 * Per-host SMA status, serialized as a data contract. It holds the host and license ids, an active
 * flag, the days left and a renewal URL string.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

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
