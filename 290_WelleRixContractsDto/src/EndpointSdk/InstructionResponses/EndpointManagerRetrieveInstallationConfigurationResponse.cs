/*
 * Response telling whether the configuration storage location has been set.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveInstallationConfigurationResponse
    {
        [DataMember]
        public bool ConfigurationStorageLocationSet { get; set; }
    }
}
