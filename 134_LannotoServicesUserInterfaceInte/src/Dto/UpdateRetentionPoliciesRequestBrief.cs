/*
 * Pairs security challenge credentials with a list of retention policies in one serializable
 * request; the list stays null unless set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class UpdateRetentionPoliciesRequestBrief
  {
    [DataMember]
    public SecurityChallengeCredentialsBrief SecurityChallengeCredentials { get; set; }
    [DataMember]
    public List<RetentionPolicyBrief> RetentionPolicyBriefs { get; set; }
  }
}
