/*
 * Response to a delete-backup-data instruction, holding one DeleteBackupDataResponseResult per
 * endpoint handled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerDeleteBackupDataResponse
    {
        [DataMember]
        public List<DeleteBackupDataResponseResult> DeleteBackupDataResponseResults { get; set; }
    }
}
