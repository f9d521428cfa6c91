/*
 * Wraps a PhysicalServerBackupSettings object under the SetBackupSettings tag. The nested object
 * is null until the sender assigns it.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerSetBackupSettingsInstruction: BaseInstruction
    {
        public PhysicalServerSetBackupSettingsInstruction()
        {
            InstructionType = InstructionType.SetBackupSettings;
        }

        [DataMember]
        public PhysicalServerBackupSettings BackupSettings { get; set; }
    }
}
