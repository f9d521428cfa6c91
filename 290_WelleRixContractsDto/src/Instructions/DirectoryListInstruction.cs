/*
 * Names a host and a directory path under the DirectoryList tag, with a flag for hidden or system
 * entries. PhysicalServerRetrieveDirectoryListInstruction shares the same tag.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    [DataContract]
    public class DirectoryListInstruction : BaseInstruction
    {
        public DirectoryListInstruction()
        {
            InstructionType = InstructionType.DirectoryList;
        }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string DirectoryPath { get; set; }

        [DataMember]
        public bool IgnoreHiddenOrSystem { get; set; }
    }
}
