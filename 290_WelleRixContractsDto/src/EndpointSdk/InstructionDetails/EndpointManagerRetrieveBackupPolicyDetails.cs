/*
 * Instruction details requesting backup policies by a list of customer entity ids and a single
 * policy id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerRetrieveBackupPolicyDetails
    {
        [DataMember]
        public List<string> CustomerEntityIds { get; set; }

        [DataMember]
        public string BackupPolicyId { get; set; }
    }
}
