/*
 * Bundles security challenge credentials with a list of retention policies for one update request,
 * and the constructor starts the list empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
	[DataContractAttribute]
	public class UpdateRetentionPoliciesRequestBrief
    {
        [DataMemberAttribute]
        public SecurityChallengeCredentialsBrief SecurityChallengeCredentials { get; set; }
        [DataMemberAttribute]
        public List<RetentionPolicyBrief> RetentionPolicyBriefs { get; set; }

        public UpdateRetentionPoliciesRequestBrief()
        {
            RetentionPolicyBriefs = new List<RetentionPolicyBrief>();
        }
    }
}
