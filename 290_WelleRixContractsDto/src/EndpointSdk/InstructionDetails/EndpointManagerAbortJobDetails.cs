/*
 * Instruction details naming the endpoint and the id of the job to abort.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerAbortJobDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public string JobId { get; set; }
    }
}
