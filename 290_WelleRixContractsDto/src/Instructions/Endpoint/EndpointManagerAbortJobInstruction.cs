/*
 * Instruction DTO carrying an abort-job details object; the constructor tags it AbortJob so
 * consumers can identify the payload type before reading the details.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerAbortJobInstruction : BaseInstruction
	{
		public EndpointManagerAbortJobInstruction()
		{
			InstructionType = InstructionType.AbortJob;
		}

		[DataMember]
		public EndpointManagerAbortJobDetails AbortJobDetails { get; set; }
	}
}
