/*
 * Instruction DTO for creating a directory; note its constructor sets the tag CreateNewFolder, so
 * code dispatching on InstructionType must match that value.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerCreateDirectoryInstruction : BaseInstruction
	{
		public EndpointManagerCreateDirectoryInstruction()
		{
			InstructionType = InstructionType.CreateNewFolder;
		}

		[DataMember]
		public EndpointManagerCreateDirectoryDetails CreateDirectoryDetails { get; set; }
	}
}
