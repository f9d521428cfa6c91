/*
 * Serializable instruction DTO tagged UpdateAccount that carries one BaasAccount object as its
 * payload.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.BaasApi;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class UpdateAosAccountInstruction : BaseInstruction
	{
		public UpdateAosAccountInstruction()
		{
			InstructionType = InstructionType.UpdateAccount;
		}

		[DataMember]
		public BaasAccount BaasAccount { get; set; }
	}
}
