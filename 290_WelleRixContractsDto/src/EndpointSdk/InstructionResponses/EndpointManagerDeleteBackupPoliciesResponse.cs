/*
 * Response to a delete-backup-policies instruction, holding one result per backup policy handled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerDeleteBackupPoliciesResponse
    {
        [DataMember]
        public List<DeleteBackupPolicyResponseResult> DeleteBackupPolicyResponseResults { get; set; }
    }
}
