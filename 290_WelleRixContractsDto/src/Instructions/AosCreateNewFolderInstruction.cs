/*
 * Instruction that carries a CreateFolderInfo payload. Its constructor tags it CreateNewFolder,
 * and the payload stays null until a caller assigns it.
 */
using WelleRix.Contracts.Dto.BaasApi;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    [System.Serializable]
    public class AosCreateNewFolderInstruction : BaseInstruction
    {
        public AosCreateNewFolderInstruction()
        {
            InstructionType = InstructionType.CreateNewFolder;
        }

        [DataMember]
        public CreateFolderInfo CreateFolderInfo { get; set; }
    }
}
