/*
 * Seed-to-disk job instruction extending OffsiteCopyJobInstruction with an optional override
 * location; its constructor body runs after the base constructor, so its SeedToDisk tag replaces
 * any tag the base set.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class SeedToDiskJobInstruction : OffsiteCopyJobInstruction
	{
		public SeedToDiskJobInstruction()
		{
			InstructionType = InstructionType.SeedToDisk;
		}

		[DataMember]
		public BackupLocationBrief OffsiteLocationOverride { get; set; }
	}
}
