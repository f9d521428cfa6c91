/*
 * Describes a version by its version string, a checksum and a certificate thumbprint, all held as
 * plain strings.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Endpoint
{
    [DataContract]
    public class VersionDetails
    {
        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string Checksum { get; set; }

        [DataMember]
        public string CertificateThumbprint { get; set; }
    }
}
