/*
 * Tagged GetDriveList like DriveListInstruction, but it carries no host id, only the tag and the
 * inherited salt.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveDriveListInstruction: BaseInstruction
    {
        public PhysicalServerRetrieveDriveListInstruction()
        {
            InstructionType = InstructionType.GetDriveList;
        }
    }
}
