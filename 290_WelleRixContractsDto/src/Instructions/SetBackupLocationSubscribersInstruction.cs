using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	/// <summary>
	/// Instruction DTO tagged SetBackupLocationSubscribers that pairs a pool id string with a list
	/// of VirtualMachineAssignment entries; the constructor only sets the tag, so both members
	/// start null.
	/// </summary>
	[PublicAPI]
	public class SetBackupLocationSubscribersInstruction : BaseInstruction
	{
		public SetBackupLocationSubscribersInstruction ()
		{
			InstructionType = InstructionType.SetBackupLocationSubscribers;
		}

		[DataMember]
		public string PoolId { get; set; }

		[DataMember]
		public List<VirtualMachineAssignment> Subscribers { get; set; }
	}
}
