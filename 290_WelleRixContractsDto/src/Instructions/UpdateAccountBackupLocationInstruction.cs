/*
 * Instruction DTO tagged UpdateAccountBackupLocation that carries one BackupLocationBrief. Both
 * constructors set the tag. The data member takes the property name BackupLoaction as written, so
 * renaming the property changes the serialized member name.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
    public class UpdateAccountBackupLocationInstruction : BaseInstruction
    {
        public UpdateAccountBackupLocationInstruction()
        {
            InstructionType = InstructionType.UpdateAccountBackupLocation;
        }

        public UpdateAccountBackupLocationInstruction(BackupLocationBrief backupLocation)
        {
            InstructionType = InstructionType.UpdateAccountBackupLocation;
            BackupLoaction = backupLocation;
        }

        [DataMember]
        public BackupLocationBrief BackupLoaction { get; set; }
    }
}
