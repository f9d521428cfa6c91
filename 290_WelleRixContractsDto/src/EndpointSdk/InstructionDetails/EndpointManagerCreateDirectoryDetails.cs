/*
 * Instruction details for creating a directory with the given name under a parent directory on one
 * endpoint. The matching response returns the resulting path.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerCreateDirectoryDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public string ParentDirectory { get; set; }

        [DataMember]
        public string DirectoryName { get; set; }
    }
}
