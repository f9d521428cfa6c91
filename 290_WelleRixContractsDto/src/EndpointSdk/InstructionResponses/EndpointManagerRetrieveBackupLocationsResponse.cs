/*
 * Response listing backup locations with their endpoint counts and policy ids, plus a
 * string-to-string map of policies.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveBackupLocationsResponse
    {
        [DataMember]
        public List<BackupLocationEndpointPolicyGroup> BackupLocationDetails { get; set; }

        [DataMember]
        public Dictionary<string, string> Policies { get; set; }
    }
}
