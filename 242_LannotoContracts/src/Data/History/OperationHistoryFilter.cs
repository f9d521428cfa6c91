/*
 * Filter and paging request for operation history: an optional date range, search text, operation
 * types, per-operation sub-type choices and exclusion rules. It also takes host types and ids,
 * column sorting, page size and page index. JobOperationTypeExclude describes one excluded mix of
 * operation, optional sub-operation and optional result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.History
{
    public class OperationHistoryFilter
    {
        [DataMember]
        public DateTime? FromDate { get; set; }
        [DataMember]
        public DateTime? ToDate { get; set; }
        [DataMember]
        public string Search { get; set; }
        [DataMember]
        public List<JobOperationType> OperationTypes { get; set; }
        /// <summary>
        /// As a dictionary, this allows one entry per JobOperationType, so each operation carries
        /// at most one sub-type, and that value may be null.
        /// </summary>
        [DataMember]
        public Dictionary<JobOperationType, JobSubOperationType?> JobOperationTypes { get; set; }
        [DataMember]
        public List<JobOperationTypeExclude> JobOperationExcludes { get; set; }
        [DataMember]
        public List<HostType> HostTypes { get; set; }
        [DataMember]
        public List<string> HostIds { get; set; }
        [DataMember]
        public List<ColumnSorting> Sorting { get; set; }
        [DataMember]
        public int PageSize { get; set; }
        [DataMember]
        public int PageIndex { get; set; }

        public class ColumnSorting
        {
            [DataMember]
            public string ColumnName { get; set; }
            [DataMember]
            public bool SortAsc { get; set; }
        }
    }

    [DataContract]
    public class JobOperationTypeExclude
    {
        /// <summary>
        /// Operation and sub-operation are plain ints here, not the enums used in the filter, so
        /// they travel as numbers.
        /// </summary>
        [DataMember]
        public int JobOperationType { get; set; }
        [DataMember]
        public int? SubOperationType { get; set; }
        [DataMember]
        public BaseResult? Result { get; set; }
    }

}
