/*
 * Wraps directory-list details under the DirectoryList tag. DirectoryListInstruction also sets
 * this tag, but with flat host, path and hidden-entry fields.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveDirectoryListInstruction: BaseInstruction
    {
        public PhysicalServerRetrieveDirectoryListInstruction()
        {
           InstructionType = InstructionType.DirectoryList;
        }
        [DataMember]
        public PhysicalServerRetrieveDirectoryListDetails RetrieveDirectoryListDetails { get; set; }
    }
}
