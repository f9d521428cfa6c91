/*
 * Instruction details for listing one directory on one endpoint; IgnoreHiddenOrSystem reads false
 * whenever it is not set.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerRetrieveDirectoryListDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public string ParentDirectory { get; set; }

        [DataMember]
        public bool IgnoreHiddenOrSystem { get; set; }
    }
}
