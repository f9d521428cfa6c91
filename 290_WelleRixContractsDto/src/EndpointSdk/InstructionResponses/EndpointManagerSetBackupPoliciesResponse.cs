/*
 * Response to a set-backup-policies instruction, holding one result per backup policy handled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerSetBackupPoliciesResponse
    {
        [DataMember]
        public List<SetBackupPolicyResponseResult> SetBackupPolicyResponseResults { get; set; }
    }
}
