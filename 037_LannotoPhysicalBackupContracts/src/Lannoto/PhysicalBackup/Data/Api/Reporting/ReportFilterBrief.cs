/*
 * Paging and filter options for a report: page size and index, whether unavailable entries are
 * shown, and which job operation types to include.
 */
using Lannoto.PhysicalBackup.Contracts;
using Lannoto.PhysicalBackup.Contracts.Data;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Data.Api.Reporting
{
    public class ReportFilterBrief
    {
        public int PageSize { get; set; }
        public int PageIndex { get; set; }
        public bool ShowUnavailable { get; set; }
        public List<JobOperationTypes> JobOperationTypes { get; set; }
    }
}
