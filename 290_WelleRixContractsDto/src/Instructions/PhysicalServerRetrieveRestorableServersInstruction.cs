/*
 * Wraps a PhysicalServerBackupLocation under the RetrieveRestorableServers tag.
 * PhysicalServerTestBackupLocationConnectionInstruction carries the same type under a different
 * tag.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveRestorableServersInstruction:BaseInstruction
    {
        public PhysicalServerRetrieveRestorableServersInstruction()
        {
            InstructionType = InstructionType.RetrieveRestorableServers;
        }

        [DataMember]
        public PhysicalServerBackupLocation PhysicalServerBackupLocation { get; set; }
    }
}
