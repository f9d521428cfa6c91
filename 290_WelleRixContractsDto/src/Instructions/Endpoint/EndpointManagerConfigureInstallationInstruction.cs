/*
 * Instruction DTO carrying installation configuration details; its constructor assigns the
 * ConfigureInstallation tag, and the details object is the only member this class adds to the
 * base.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerConfigureInstallationInstruction : BaseInstruction
	{
		public EndpointManagerConfigureInstallationInstruction()
		{
			InstructionType = InstructionType.ConfigureInstallation;
		}

		[DataMember]
		public EndpointManagerConfigureInstallationDetails ConfigureInstallationDetails { get; set; }
	}
}
