/*
 * Instruction details listing the backup policies to delete by BackupPolicyIdentifier; the list is
 * null unless it is assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerDeleteBackupPolicyDetails
    {
        [DataMember]
        public List<BackupPolicyIdentifier> BackupPolicyIdentifiers { get; set; }
    }
}
