/*
 * Instruction details listing the endpoints on which a backup should start.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerStartBackupDetails
    {
        [DataMember]
        public List<EndpointIdentifier> EndpointIdentifiers { get; set; }
    }
}
