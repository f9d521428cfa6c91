/*
 * A payload-free instruction tagged RetrieveBackupSettings; only the tag and the inherited salt
 * are serialized with it.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveBackupSettingsInstruction: BaseInstruction
    {
        public PhysicalServerRetrieveBackupSettingsInstruction()
        {
            InstructionType = InstructionType.RetrieveBackupSettings;
        }
    }
}
