/*
 * Serializable instruction DTO with a Cipher string and a list of host ids; it has no constructor,
 * so InstructionType keeps BaseInstruction's value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
    public class TestHostConnectionInstruction : BaseInstruction
    {
		[DataMember]
	    public string Cipher { get; set; }

		[DataMember]
		public List<string> HostIds { get; set; }
	}
}
