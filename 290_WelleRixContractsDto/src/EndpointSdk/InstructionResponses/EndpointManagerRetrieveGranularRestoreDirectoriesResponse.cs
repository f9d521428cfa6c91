/*
 * Response listing granular restore directories, each carrying its own id and its parent's id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveGranularRestoreDirectoriesResponse
    {
        [DataMember]
        public List<GranularRestoreDirectory> Directories { get; set; }
    }
}
