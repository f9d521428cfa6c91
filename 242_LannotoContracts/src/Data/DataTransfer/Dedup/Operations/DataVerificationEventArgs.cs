/*
 * Event arguments reporting which data-verification stage is running and how many units of it are
 * done, with derived flags for whether progress can be shown and whether the stage has finished.
 */
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class DataVerificationEventArgs : EventArgs
    {
        /// <summary>
        /// When TotalUnits is 0 or negative, progress is unknown, and IsOperationComplete stays
        /// false even if ProcessedUnits is large.
        /// </summary>
        public bool IsProgressAvailable { get { return TotalUnits > 0; } }
        /// <summary>
        /// For example, 10 of 10 units is complete and 11 of 10 also counts as complete, but 5 of 0
        /// does not.
        /// </summary>
        public bool IsOperationComplete { get { return IsProgressAvailable && ProcessedUnits >= TotalUnits; } }
        public enum OperationType : byte
        {
            MergingLifetimes,
            VerifyingRdfs,
            UpdatingAffectedVms,
            Verifying,
            Untracking,
            GettingLifetimes
        }

        public readonly OperationType Operation;
        public readonly long ProcessedUnits;
        public readonly long TotalUnits;

        public DataVerificationEventArgs(OperationType operation, long processedUnits, long totalUnits)
        {
            Operation = operation;
            TotalUnits = totalUnits;
            ProcessedUnits = processedUnits;
        }
    }
}
