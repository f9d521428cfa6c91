/*
 * Instruction details naming one endpoint and, as a list of strings, the ids of the files on it to
 * skip.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerSkipFilesDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public List<string> FileIds { get; set; }
    }
}
