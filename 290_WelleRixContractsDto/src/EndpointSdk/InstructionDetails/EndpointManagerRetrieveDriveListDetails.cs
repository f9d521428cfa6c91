/*
 * Instruction details naming the single endpoint whose drive list is requested.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerRetrieveDriveListDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }
    }
}
