/*
 * Instruction DTO wrapping group-label deletion details; its constructor tags it
 * DeleteGroupLabels, and the details object is the only payload it adds.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerDeleteGroupLabelsInstruction : BaseInstruction
	{
		public EndpointManagerDeleteGroupLabelsInstruction()
		{
			InstructionType = InstructionType.DeleteGroupLabels;
		}

		[DataMember]
		public EndpointManagerDeleteGroupLabelDetails DeleteGroupLabelDetails { get; set; }
	}
}
