/*
 * Instruction DTO carrying endpoint deletion details; the constructor sets the DeleteEndpoints
 * tag, so handlers dispatching on InstructionType can pick the right details type.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerDeleteEndpointsInstruction : BaseInstruction
	{
		public EndpointManagerDeleteEndpointsInstruction()
		{
			InstructionType = InstructionType.DeleteEndpoints;
		}

		[DataMember]
		public EndpointManagerDeleteEndpointDetails DeleteEndpointDetails { get; set; }
	}
}
