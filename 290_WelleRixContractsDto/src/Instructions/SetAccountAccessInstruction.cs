/*
 * Serializable instruction DTO tagged SetAccountAccess by its constructor; it carries a single
 * AccountAccessInfo object as its payload, serialized as a data member.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.BaasApi;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class SetAccountAccessInstruction : BaseInstruction
	{
		public SetAccountAccessInstruction()
		{
			InstructionType = InstructionType.SetAccountAccess;
		}

		[DataMember]
		public AccountAccessInfo AccountAccessInfo { get; set; }
	}
}
