/*
 * Wraps a list of error history entries with a total count, and the constructor starts Result as
 * an empty list.
 */
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.History
{
    public class ErrorHistoryResult
    {
        public ErrorHistoryResult()
        {
            Result = new List<ErrorHistory>();
        }
        public int TotalResults { get; set; }

        public List<ErrorHistory> Result { get; set; }
    }
}
