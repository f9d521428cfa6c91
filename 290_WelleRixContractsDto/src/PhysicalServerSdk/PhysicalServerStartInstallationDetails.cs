/*
 * Describes an installation to start by a Version, a Checksum and a CertificateThumbprint, all
 * held as plain strings.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerStartInstallationDetails
    {
        [DataMember] public string Version { get; set; }
        [DataMember] public string Checksum { get; set; }
        [DataMember] public string CertificateThumbprint { get; set; }
    }
}
