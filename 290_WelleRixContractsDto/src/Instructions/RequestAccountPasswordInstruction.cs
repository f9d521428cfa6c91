/*
 * Instruction DTO tagged ForwardPassword that carries an account id, a public key and an agent id.
 * Both constructors set that tag; only the three-argument one fills the strings, the other leaves
 * them null.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class RequestAccountPasswordInstruction : BaseInstruction
	{
		public RequestAccountPasswordInstruction()
		{
			InstructionType = InstructionType.ForwardPassword;
		}

		public RequestAccountPasswordInstruction(string accountId, string publicKey, string agentId)
		{
			InstructionType = InstructionType.ForwardPassword;
			AccountId = accountId;
			PublicKey = publicKey;
			AgentId = agentId;
		}

		[DataMember]
		public string AccountId { get; set; }

		[DataMember]
		public string PublicKey { get; set; }

		[DataMember]
		public string AgentId { get; set; }
	}
}
