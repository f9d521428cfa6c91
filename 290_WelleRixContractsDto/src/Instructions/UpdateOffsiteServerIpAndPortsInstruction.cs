/*
 * Serializable instruction DTO tagged UpdateOffsiteServerIpAndPorts whose single payload is an
 * OffsiteServerIpAndPorts object, serialized as a data member.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class UpdateOffsiteServerIpAndPortsInstruction : BaseInstruction
	{
		public UpdateOffsiteServerIpAndPortsInstruction()
		{
			InstructionType = InstructionType.UpdateOffsiteServerIpAndPorts;
		}

		[DataMember]
		public OffsiteServerIpAndPorts OffsiteServerIpAndPorts { get; set; }
	}
}
