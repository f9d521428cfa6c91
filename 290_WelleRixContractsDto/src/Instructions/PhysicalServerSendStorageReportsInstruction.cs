/*
 * A payload-free instruction tagged SendStorageReports; its data is just the tag and the inherited
 * salt.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerSendStorageReportsInstruction: BaseInstruction
    {
        public PhysicalServerSendStorageReportsInstruction()
        {
            InstructionType = InstructionType.SendStorageReports;
        }
    }
}
