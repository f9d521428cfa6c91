/*
 * Instruction that carries a ListDirectoryInfo payload. Its constructor tags it DirectoryList, and
 * the payload stays null until a caller assigns it.
 */
using WelleRix.Contracts.Dto.BaasApi;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    [System.Serializable]
    public class AosDirectoryListInstruction : BaseInstruction
    {
        public AosDirectoryListInstruction()
        {
            InstructionType = InstructionType.DirectoryList;
        }

        [DataMember]
        public ListDirectoryInfo ListDirectoryInfo { get; set; }
    }
}
