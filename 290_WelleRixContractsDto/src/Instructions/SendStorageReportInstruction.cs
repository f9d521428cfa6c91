/*
 * Payload-free instruction: the SendStorageReports tag set by its constructor is everything it
 * adds to the base fields.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
    public class SendStorageReportInstruction : BaseInstruction
    {
        public SendStorageReportInstruction()
        {
            InstructionType = InstructionType.SendStorageReports;
        }
    }
}
