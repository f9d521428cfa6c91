/*
 * Instruction details listing, by identifier, the backup policies to change the default with.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerChangeDefaultBackupPolicyDetails
    {
        [DataMember]
        public List<BackupPolicyIdentifier> BackupPolicyIdentifiers { get; set; }
    }
}
