/*
 * Describes a query over operation history: optional date bounds, a search string, and lists that
 * narrow by operation type, job and sub-operation pairs, excluded combinations, host types and
 * host ids, plus column sorting and paging.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.History
{
    [DataContract]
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

        [DataMember]
        public List<JobAndSubOperationType> JobOperationTypes { get; set; }

        [DataMember]
        public List<JobAndSubOperationTypeExclude> JobOperationExcludes { get; set; }

        [DataMember]
        public List<HostType> HostTypes { get; set; }

        [DataMember]
        public List<string> HostIds { get; set; }

        [DataMember]
        public List<ColumnSorting> Sorting { get; set; }

        /// <summary>
        /// PageSize and PageIndex are plain ints with no initializer, so both are 0 unless set.
        /// </summary>
        [DataMember]
        public int PageSize { get; set; }

        [DataMember]
        public int PageIndex { get; set; }
    }

    /// <summary>
    /// Names one column and whether to sort that column ascending.
    /// </summary>
    [DataContract]
    public class ColumnSorting
    {
        [DataMember]
        public string ColumnName { get; set; }

        [DataMember]
        public bool SortAsc { get; set; }
    }
}
