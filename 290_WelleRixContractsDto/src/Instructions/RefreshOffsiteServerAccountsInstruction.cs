/*
 * Payload-free instruction DTO: the RefreshOffsiteServerAccounts tag set in the constructor is the
 * whole message beyond the base fields.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class RefreshOffsiteServerAccountsInstruction : BaseInstruction
	{
		public RefreshOffsiteServerAccountsInstruction()
		{
			InstructionType = InstructionType.RefreshOffsiteServerAccounts;
		}
	}
}
