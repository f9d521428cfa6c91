/*
 * Instruction DTO tagged SetBackupLocationPoolsBackupPriority that carries a list of pool priority
 * briefs together with a flag, BackupLocationPoolsArePrimary, telling whether the listed pools are
 * primary; both are serialized data members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class SetBackupLocationPoolsBackupPriorityInstruction : BaseInstruction
	{
		public SetBackupLocationPoolsBackupPriorityInstruction()
		{
			InstructionType = InstructionType.SetBackupLocationPoolsBackupPriority;
		}

		[DataMember]
		public List<BackupLocationPoolBackupPriorityBrief> BackupLocationPoolsBackupPriority { get; set; }

		[DataMember]
		public bool BackupLocationPoolsArePrimary { get; set; }
	}
}
