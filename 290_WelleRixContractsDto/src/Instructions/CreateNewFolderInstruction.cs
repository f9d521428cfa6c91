/*
 * Names a host, a parent path and a new folder name under the CreateNewFolder tag.
 * PhysicalServerCreateDirectoryInstruction also uses this tag, but sends a nested details object.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    [DataContract]
    public class CreateNewFolderInstruction : BaseInstruction
    {
        public CreateNewFolderInstruction()
        {
            InstructionType = InstructionType.CreateNewFolder;
        }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string ParentPath { get; set; }

        [DataMember]
        public string NewFolderName { get; set; }
    }
}
