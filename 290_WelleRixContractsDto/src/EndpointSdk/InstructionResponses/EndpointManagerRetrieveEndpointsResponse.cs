/*
 * Declares no data members, so it serializes as an empty object.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveEndpointsResponse
    {
    }
}
