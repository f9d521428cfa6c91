/*
 * Response returning a batch of skipped files. HasMore reports whether more files remain beyond
 * this batch.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerViewSkippedFilesResponse
    {
        [DataMember]
        public List<SkippedFile> SkippedFiles { get; set; }

        [DataMember]
        public bool HasMore { get; set; }
    }
}
