/*
 * Serializable instruction DTO listing hosts as string keys each paired with a HostType; it
 * declares no constructor, so InstructionType stays at whatever BaseInstruction gives it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class RediscoverInstruction : BaseInstruction
	{
	    [DataMember]
		public List<KeyValuePair<string, HostType>> Hosts { get; set; }
	}
}
