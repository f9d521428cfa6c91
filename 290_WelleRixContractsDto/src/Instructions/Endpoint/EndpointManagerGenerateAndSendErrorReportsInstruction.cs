/*
 * Instruction that sets InstructionType to GenerateAndSendErrorReports when it is constructed and
 * carries the error report details as its only added data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerGenerateAndSendErrorReportsInstruction : BaseInstruction
    {
        public EndpointManagerGenerateAndSendErrorReportsInstruction()
        {
            InstructionType = InstructionType.GenerateAndSendErrorReports;
        }

        [DataMember]
        public EndpointManagerGenerateAndSendErrorReportDetails GenerateAndSendErrorReportDetails { get; set; }
    }
}
