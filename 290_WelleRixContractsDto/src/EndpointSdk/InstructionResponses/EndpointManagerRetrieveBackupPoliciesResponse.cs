/*
 * Response listing backup policies, each paired with its count of endpoints.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveBackupPoliciesResponse
    {
        [DataMember]
        public List<BackupPolicyEndpointGroup> Policies { get; set; }
    }
}
