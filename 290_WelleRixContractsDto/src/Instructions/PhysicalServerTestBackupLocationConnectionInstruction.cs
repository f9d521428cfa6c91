/*
 * Wraps a PhysicalServerBackupLocation under the TestConnectionBackupLocation tag, whose word
 * order differs from the class name. PhysicalServerRetrieveRestorableServersInstruction sends the
 * same type.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerTestBackupLocationConnectionInstruction: BaseInstruction
    {
        public PhysicalServerTestBackupLocationConnectionInstruction()
        {
            InstructionType = InstructionType.TestConnectionBackupLocation;
        }

        [DataMember]
        public PhysicalServerBackupLocation BackupLocation { get; set; }
    }
}
