/*
 * Instruction DTO tagged SwitchUnmanagedOffsiteServerAccountToManaged that carries one
 * UnsafeOffsiteServerAccount.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.OffsiteServer;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class SwitchUnmanagedOffsiteServerAccountToManagedInstruction : BaseInstruction
	{
		public SwitchUnmanagedOffsiteServerAccountToManagedInstruction()
		{
			InstructionType = InstructionType.SwitchUnmanagedOffsiteServerAccountToManaged;
		}

		/// <summary>
		/// Chains to the parameterless constructor with this(), so the tag is set in one place
		/// before the account is stored.
		/// </summary>
		public SwitchUnmanagedOffsiteServerAccountToManagedInstruction(UnsafeOffsiteServerAccount account) : this()
		{
			Account = account;
		}

		[DataMember]
		public UnsafeOffsiteServerAccount Account { get; set; }
	}
}
