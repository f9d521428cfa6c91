/*
 * Wraps a PhysicalServerCreateDirectoryDetails object under the CreateNewFolder tag.
 * CreateNewFolderInstruction uses the same tag with flat host and path fields.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerCreateDirectoryInstruction: BaseInstruction
    {
        public PhysicalServerCreateDirectoryInstruction()
        {
            InstructionType = InstructionType.CreateNewFolder;
        }

        [DataMember]
        public PhysicalServerCreateDirectoryDetails CreateDirectoryDetails { get; set; }
    }
}
