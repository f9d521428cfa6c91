/*
 * One page of history entries; TotalEntries is set separately from the list, so it can count
 * entries beyond this page.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class OperationHistoryPaged
    {
        public OperationHistoryPaged()
        {
            OperationHistoryList = new List<OperationHistory>();
        }
        
        public List<OperationHistory> OperationHistoryList { get; set; }

        public int TotalEntries { get; set; }
    }
}
