/*
 * Query contract for filtering, sorting and paging an operation history list. It combines an
 * optional date range, free-text search, several type lists and sort columns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerOperationHistoryFilter
    {
        /// <summary>
        /// FromDate and ToDate are nullable, so either end of the date range can be left open.
        /// </summary>
        [DataMember]
        public DateTime? FromDate { get; set; }

        [DataMember]
        public DateTime? ToDate { get; set; }

        [DataMember]
        public string Search { get; set; }

        [DataMember]
        public List<JobOperationType> OperationTypes { get; set; }

        [DataMember]
        public List<ErrorMessageOperationType> ErrorOperationTypes { get; set; }

        [DataMember]
        public List<JobAndSubOperationType> JobOperationTypes { get; set; }

        [DataMember]
        public List<JobAndSubOperationTypeExclude> JobOperationExcludes { get; set; }

        [DataMember]
        public List<ColumnSorting> Sorting { get; set; }

        /// <summary>
        /// PageSize and PageIndex are plain ints and default to 0 when a caller leaves them out.
        /// </summary>
        [DataMember]
        public int PageSize { get; set; }

        [DataMember]
        public int PageIndex { get; set; }
    }
}
