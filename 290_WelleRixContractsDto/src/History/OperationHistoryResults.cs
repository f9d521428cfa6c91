/*
 * Wraps operation history records with a total count; Result starts as an empty list and
 * TotalResults starts at 0.
 */
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.History
{
    public class OperationHistoryResults
    {
        public OperationHistoryResults()
        {
            Result = new List<OperationHistory>();
        }
        public int TotalResults { get; set; }

        public List<OperationHistory> Result { get; set; }
    }
}
