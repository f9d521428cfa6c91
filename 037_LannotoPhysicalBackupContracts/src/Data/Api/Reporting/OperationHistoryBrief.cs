/*
 * One page of operation results, with HasMore telling whether further results exist. History
 * starts as an empty list.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Reporting
{
    public class OperationHistoryBrief
    {
        public OperationHistoryBrief()
        {
            History = new List<OperationResultBrief>();
        }

        public List<OperationResultBrief> History { get; set; }

        public bool HasMore { get; set; }
    }
}
