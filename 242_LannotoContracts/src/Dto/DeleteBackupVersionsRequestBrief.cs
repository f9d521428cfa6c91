/*
 * Requests the deletion of backup versions: per-VM free-space entries plus the security challenge
 * credentials sent with the same request.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  [DataContract]
  public class DeleteBackupVersionsRequestBrief
  {
    [DataMember]
    public List<VirtualMachineFreeSpaceBrief> VirtualMachineFreeSpaceBriefs { get; set; }

    [DataMember]
    public SecurityChallengeCredentialsBrief SecurityChallengeCredentials { get; set; }
  }
}
