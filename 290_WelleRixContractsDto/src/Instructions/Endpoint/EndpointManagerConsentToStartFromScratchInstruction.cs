/*
 * Instruction DTO wrapping consent-to-start-from-scratch details; the constructor sets
 * ConsentToStartFromScratch as the InstructionType, so it is distinguished from the payload-less
 * StartFromScratch instruction.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerConsentToStartFromScratchInstruction : BaseInstruction
	{
		public EndpointManagerConsentToStartFromScratchInstruction()
		{
			InstructionType = InstructionType.ConsentToStartFromScratch;
		}

		[DataMember]
		public EndpointManagerConsentToStartFromScratchDetails ConsentToStartFromScratchDetails { get; set; }
	}
}
