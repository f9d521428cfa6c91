/*
 * Requests deletion of backup versions for a list of virtual machines and sends the security
 * challenge credentials in the same message.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class DeleteBackupVersionsRequestBrief
    {
        [DataMember]
        public List<VirtualMachineFreeSpaceBrief> VirtualMachineFreeSpaceBriefs { get; set; }

        [DataMember]
        public SecurityChallengeCredentialsBrief SecurityChallengeCredentials { get; set; }
    }
}
