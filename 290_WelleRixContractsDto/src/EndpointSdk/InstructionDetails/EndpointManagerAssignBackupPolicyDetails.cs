/*
 * Instruction details pairing each endpoint with the backup policy to assign to it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerAssignBackupPolicyDetails
    {
        /// <summary>
        /// A list of key-value pairs rather than a dictionary, so order is kept and a repeated
        /// endpoint is not rejected.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<EndpointIdentifier, BackupPolicyIdentifier>> AssignBackupPolicyIdentifiers { get; set; }
    }
}
