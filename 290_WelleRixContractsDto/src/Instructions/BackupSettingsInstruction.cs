/*
 * A payload-free instruction whose only data is the BackupSettings type tag and the inherited
 * salt.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class BackupSettingsInstruction : BaseInstruction
    {
        public BackupSettingsInstruction()
        {
            InstructionType = InstructionType.BackupSettings;
        }
    }
}
