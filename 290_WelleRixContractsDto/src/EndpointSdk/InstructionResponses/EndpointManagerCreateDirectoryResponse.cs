/*
 * Response to a create-directory instruction, returning the resulting directory path.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerCreateDirectoryResponse
    {
        [DataMember]
        public string DirectoryPath { get; set; }
    }
}
