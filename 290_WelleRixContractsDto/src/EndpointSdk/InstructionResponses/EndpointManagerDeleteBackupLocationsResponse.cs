/*
 * Response to a delete-backup-locations instruction, holding one result per backup location
 * handled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerDeleteBackupLocationsResponse
    {
        [DataMember]
        public List<DeleteBackupLocationResponseResult> DeleteBackupLocationResponseResults { get; set; }
    }
}
