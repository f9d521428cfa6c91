/*
 * Instruction details listing the backup locations to delete by BackupLocationIdentifier; the list
 * is null unless it is assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerDeleteBackupLocationDetails
    {
        [DataMember]
        public List<BackupLocationIdentifier> BackupLocationIdentifiers { get; set; }
    }
}
