/*
 * Instruction DTO wrapping the details for approving endpoints; the constructor tags it
 * ApproveEndpoints, and the details object is the only serialized payload beyond the base.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerApproveEndpointsInstruction : BaseInstruction
	{
		public EndpointManagerApproveEndpointsInstruction()
		{
			InstructionType = InstructionType.ApproveEndpoints;
		}

		[DataMember]
		public EndpointManagerApproveEndpointDetails ApproveEndpointDetails { get; set; }
	}
}
