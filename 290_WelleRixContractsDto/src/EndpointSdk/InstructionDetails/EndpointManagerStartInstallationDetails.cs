/*
 * Instruction details carrying the VersionDetails, taken from the public endpoint API namespace,
 * used to start an installation.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Endpoint;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerStartInstallationDetails
    {
        [DataMember]
        public VersionDetails VersionDetails { get; set; }
    }
}
