/*
 * Instruction DTO carrying the details for deleting backup locations; its constructor assigns
 * DeleteBackupLocations, so receivers can route it before reading the details.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerDeleteBackupLocationsInstruction : BaseInstruction
	{
		public EndpointManagerDeleteBackupLocationsInstruction()
		{
			InstructionType = InstructionType.DeleteBackupLocations;
		}

		[DataMember]
		public EndpointManagerDeleteBackupLocationDetails DeleteBackupLocationDetails { get; set; }
	}
}
