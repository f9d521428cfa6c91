/*
 * Instruction DTO tagged TestConnectionBackupLocation that pairs one BackupLocationBrief with a
 * list of host id strings; the constructor only sets the tag, so both members start null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract, PublicAPI]
    public class TestConnectionBackupLocationInstruction : BaseInstruction
    {
        public TestConnectionBackupLocationInstruction()
        {
            InstructionType = InstructionType.TestConnectionBackupLocation;
        }

        [DataMember]
        public BackupLocationBrief BackupLocation { get; set; }

        [DataMember]
        public List<string> HostIds { get; set; }
    }
}
