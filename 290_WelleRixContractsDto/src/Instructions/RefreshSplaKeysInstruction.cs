/*
 * Payload-free instruction whose only content beyond the base is the RefreshSplaKeys tag assigned
 * in its constructor.
 */
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[PublicAPI]
	public class RefreshSplaKeysInstruction : BaseInstruction
	{
		public RefreshSplaKeysInstruction()
		{
			InstructionType = InstructionType.RefreshSplaKeys;
		}
    }
}
