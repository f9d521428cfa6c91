/*
 * Instruction DTO wrapping customer-encryption configuration details; the constructor sets the
 * ConfigureCustomerEncryption tag so receivers switching on InstructionType route it to the
 * matching handler.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerConfigureCustomerEncryptionInstruction : BaseInstruction
	{
		public EndpointManagerConfigureCustomerEncryptionInstruction()
		{
			InstructionType = InstructionType.ConfigureCustomerEncryption;
		}

		[DataMember]
		public EndpointManagerConfigureCustomerEncryptionDetails ConfigureCustomerEncryptionDetails { get; set; }
	}
}
