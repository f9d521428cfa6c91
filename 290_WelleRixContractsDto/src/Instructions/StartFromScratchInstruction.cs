using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class StartFromScratchInstruction : BaseInstruction
	{
		public StartFromScratchInstruction()
		{
			// Carries no fields; the type code alone starts the reset.
			InstructionType = InstructionType.StartFromScratch;
		}
	}
}
