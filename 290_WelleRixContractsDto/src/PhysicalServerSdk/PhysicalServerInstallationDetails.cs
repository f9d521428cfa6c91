/*
 * Data contract carrying a single version string for a physical server installation.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerInstallationDetails
    {
        [DataMember]
        public string Version { get; set; }
    }
}
