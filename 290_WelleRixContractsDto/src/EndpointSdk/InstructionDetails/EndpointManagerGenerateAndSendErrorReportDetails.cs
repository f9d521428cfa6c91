/*
 * Instruction details holding a list of ErrorReportParameters for generating and sending error
 * reports.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerGenerateAndSendErrorReportDetails
    {
        [DataMember]
        public List<ErrorReportParameters> ErrorReportParameters { get; set; }
    }
}
