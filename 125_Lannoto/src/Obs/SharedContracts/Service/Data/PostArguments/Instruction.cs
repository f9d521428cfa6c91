/*
 * Wraps an instruction for a running job as its type plus a JSON string payload, so one contract
 * shape serves every instruction type. The parameterless constructor leaves InstructionType at
 * Default.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.PostArguments
{
	[DataContract]
	public class Instruction
	{
		[DataMember]
		public InstructionType InstructionType { get; set; }

		[DataMember]
		public string InstructionJsonPayload { get; set; }

		public Instruction() { }

		public Instruction(InstructionType instructionType, string instructionJsonPayload)
		{
			InstructionType = instructionType;
			InstructionJsonPayload = instructionJsonPayload;
		}
	}
}
