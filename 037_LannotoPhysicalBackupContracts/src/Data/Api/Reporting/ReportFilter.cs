/*
 * Paging and filter input for reports: page size and index, plus the job operation types to
 * include.
 */
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Reporting
{
    public class ReportFilter
    {
        public int PageSize { get; set; }
        public int PageIndex { get; set; }
        public List<JobOperationTypes> JobOperationTypes { get; set; }
    }
}
