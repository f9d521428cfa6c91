/*
 * Instruction DTO carrying customer-encryption-key-set details; the constructor tags it
 * IsBackupEncryptionKeySet, which is the value dispatching code must match for this class.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	public class EndpointManagerCustomerEncryptionKeySetInstruction : BaseInstruction
	{
		public EndpointManagerCustomerEncryptionKeySetInstruction()
		{
			InstructionType = InstructionType.IsBackupEncryptionKeySet;
		}

		[DataMember]
		public EndpointManagerCustomerEncryptionKeySetDetails CustomerEncryptionKeySetDetails { get; set; }
	}
}
