using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    /// <summary>
    /// One page of the files of a folder; HasMore says whether another page follows.
    /// </summary>
    [DataContract]
    public class EndpointManagerFilterGranularRestoreFilesResponse
    {
        [DataMember]
        public string DirectoryId { get; set; }

        [DataMember]
        public List<GranularRestoreFile> Files { get; set; }

        [DataMember]
        public bool HasMore { get; set; }
    }
}
