/*
 * Serializable envelope, not derived from BaseInstruction, that records an instruction id, the
 * target client and sender with their ClientType values, a topic, an account id and a Payload
 * string.
 */
using System;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class SignedInstructionBrief
	{		
		[DataMember]
		public string InstructionId { get; set; }

		[DataMember]
		public string ClientId { get; set; }

		[DataMember]
		public ClientType ClientType { get; set; }

		[DataMember]
		public string SenderId { get; set; }

		[DataMember]
		public ClientType SenderType { get; set; }

		[DataMember]
		public string InstructionTopic { get; set; }

		[DataMember]
		public string AccountId { get; set; }

		[DataMember]
		public string Payload { get; set; }
	}
}
