/*
 * Instruction details naming the endpoint that start-from-scratch consent is given for.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerConsentToStartFromScratchDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }
    }
}
