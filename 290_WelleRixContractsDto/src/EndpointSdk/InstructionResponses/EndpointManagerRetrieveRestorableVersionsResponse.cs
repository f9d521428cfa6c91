/*
 * Response listing the backup versions of endpoint agents that are available to restore from.
 */
using WelleRix.Contracts.Dto.EndpointApi;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveRestorableVersionsResponse
    {
        [DataMember]
        public List<EndpointAgentBackupVersion> EndpointAgentBackupVersions { get; set; }
    }
}
