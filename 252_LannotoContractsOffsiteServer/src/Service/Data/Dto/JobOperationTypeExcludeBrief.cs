/*
 * One entry of ReportFilterBrief.JobOperationExcludes: an operation type as an int, with nullable
 * sub-operation and result that may be omitted.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class JobOperationTypeExcludeBrief
    {
        [DataMember(Name = "jobOperationType")]
        public int JobOperationType { get; set; }

        [DataMember(Name = "subOperationType")]
        public int? SubOperationType { get; set; }

        [DataMember(Name = "result")]
        public int? Result { get; set; }
    }
}
