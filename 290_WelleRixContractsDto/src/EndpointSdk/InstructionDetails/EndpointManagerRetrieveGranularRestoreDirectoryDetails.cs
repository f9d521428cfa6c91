/*
 * Instruction details naming a granular restore session and the parent directory id to list within
 * that session.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerRetrieveGranularRestoreDirectoryDetails
    {
        [DataMember]
        public string SessionId { get; set; }
        [DataMember]
        public string ParentDirectoryId { get; set; }
    }
}
