/*
 * Report query built on PagingBrief, adding a date range kept as unparsed strings, search text,
 * operation-type and result filters, exclusions and column sorting.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReportFilterBrief:PagingBrief
    {
        [DataMember(Name = "fromDate")]
        public string FromDate { get; set; }

        [DataMember(Name = "toDate")]
        public string ToDate { get; set; }

        [DataMember(Name = "search")]
        public string Search { get; set; }

        [DataMember(Name = "operationTypes")]
        public List<JobOperationType> OperationTypes { get; set; }

        /// <summary>
        /// Maps each operation type to an optional sub-type; dictionary keys are unique, so one
        /// type carries at most one sub-type, and a null value leaves it unset.
        /// </summary>
        [DataMember(Name = "jobOperationTypes")]
        public Dictionary<JobOperationType, JobSubOperationType?> JobOperationTypes { get; set; }

        [DataMember(Name = "jobResults")]
        public List<Enums.OperationResult> JobResults { get; set; }

        [DataMember(Name = "jobOperationExcludes")]
        public List<JobOperationTypeExcludeBrief> JobOperationExcludes { get; set; }

        [DataMember(Name = "sorting")]
        public List<ColumnSortingBrief> Sorting { get; set; }
    }
}
