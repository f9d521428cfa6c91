/*
 * Event data for progress in secondary-target operations. It carries an operation kind, processed
 * and total unit counts, and an optional exception. ConvertToProgressObject turns these values
 * into the display state of a BaseProgressObject: a sub-operation code, whether abort is allowed,
 * the counts, and the marquee flag.
 */
using Lannoto.Contracts.Data.Controllers;
using System;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    public class SecondaryProgressEventArgs : EventArgs
    {
        public enum OperationType : byte
        {
            BlockTransfer,
            SanityCheck,
            Restore,
            OperationComplete,
            CheckingChanges,

            Migrating,
            MigrateSucceeded,
            MigrateWarning,
            MigrateError,

            LocalError,
            UserAbort,
            Download,
            Integrity
        }

        /// <summary>
        /// Error is the only field that stays writable after construction. The other three are
        /// readonly.
        /// </summary>
        public Exception Error;
        public readonly long ProcessedUnits;
        public readonly long TotalUnits;
        public readonly OperationType Operation;

        public bool MigrationOperation => Operation == OperationType.MigrateError || Operation == OperationType.Migrating || Operation == OperationType.MigrateSucceeded;
        /// <summary>
        /// A total of zero or less means no determinate progress. The error-only constructor always
        /// gives this, because both counts stay 0.
        /// </summary>
        public bool IsProgressAvailable => TotalUnits > 0;
        /// <summary>
        /// Example: processed 10 and total 10 gives true. Processed 12 and total 10 also gives
        /// true. Total 0 always gives false.
        /// </summary>
        public bool IsOperationComplete => IsProgressAvailable && ProcessedUnits >= TotalUnits;

        public SecondaryProgressEventArgs(OperationType operation, Exception error)
        {
            Operation = operation;
            Error = error;
        }

        public SecondaryProgressEventArgs(OperationType operation, long processedUnits, long totalUnits)
        {
            Operation = operation;
            ProcessedUnits = processedUnits;
            TotalUnits = totalUnits;
        }

        /// <summary>
        /// Sets processed equal to total, so the event reports completion whenever total is above
        /// zero.
        /// </summary>
        public SecondaryProgressEventArgs(OperationType operation, long totalUnits) : this(operation, totalUnits, totalUnits)
        {

        }

        /// <summary>
        /// Unlike the three-argument overload, this one takes total before processed.
        /// </summary>
        public SecondaryProgressEventArgs(OperationType operation, long totalUnits, long processedUnits, Exception error)
        {
            Operation = operation;
            TotalUnits = totalUnits;
            ProcessedUnits = processedUnits;
            Error = error;
        }

        /// <summary>
        /// Writes into the object passed in and returns that same object, so the caller's object is
        /// changed in place. LocalError, Download and Integrity reach the default case and throw.
        /// </summary>
        public BaseProgressObject ConvertToProgressObject(BaseProgressObject currentProgressObject, bool updateMarquee = true)
        {
            switch (Operation)
            {
                case OperationType.BlockTransfer:
                    // A finished transfer shows as COMPLETING with zeroed counts, so by default
                    // the marquee turns on. Example: processed 10 of 10 gives Total 0 and
                    // ShowMarquee true.
                    if (IsOperationComplete)
                    {
                        currentProgressObject.AllowAbort = false;
                        currentProgressObject.CurrentSubOperationCode = "COMPLETING";
                        currentProgressObject.Total = 0;
                        currentProgressObject.Current = 0;
                    }
                    else
                    {
                        currentProgressObject.AllowAbort = true;
                        currentProgressObject.CurrentSubOperationCode = "TRANSFERRINGDATA";
                        currentProgressObject.Total = TotalUnits;
                        currentProgressObject.Current = ProcessedUnits;
                    }
                    break;

                case OperationType.CheckingChanges:
                    // Abort is allowed only while counts are known and not yet equal. Example: 3
                    // of 10 allows it, and 10 of 10 or 0 of 0 does not.
                    currentProgressObject.AllowAbort = (TotalUnits > 0) && (ProcessedUnits != TotalUnits);
                    currentProgressObject.CurrentSubOperationCode = "CHECKINGCHANGEDDATA";
                    currentProgressObject.Total = TotalUnits;
                    currentProgressObject.Current = ProcessedUnits;
                    break;

                case OperationType.SanityCheck:
                case OperationType.OperationComplete:
                    currentProgressObject.AllowAbort = false;
                    currentProgressObject.CurrentSubOperationCode = "COMPLETING";
                    currentProgressObject.Total = 0;
                    currentProgressObject.Current = 0;
                    break;

                case OperationType.Migrating:
                case OperationType.MigrateSucceeded:
                    currentProgressObject.AllowAbort = (TotalUnits > 0) && (ProcessedUnits != TotalUnits);
                    currentProgressObject.CurrentSubOperationCode = "MIGRATING";
                    currentProgressObject.Total = TotalUnits;
                    currentProgressObject.Current = ProcessedUnits;
                    break;

                case OperationType.MigrateWarning:
                case OperationType.MigrateError:
                    currentProgressObject.AllowAbort = false;
                    currentProgressObject.CurrentSubOperationCode = "MIGRATING";
                    currentProgressObject.Total = 0;
                    currentProgressObject.Current = 0;
                    break;

                case OperationType.UserAbort:
                    currentProgressObject.CurrentSubOperationCode = "ABORTING";
                    currentProgressObject.AllowAbort = false;
                    currentProgressObject.Total = 0;
                    currentProgressObject.Current = 0;
                    break;

                // Restore leaves the object unchanged except for the marquee update below.
                case OperationType.Restore:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(Operation.ToString() + " is not supported");
            }

            // The marquee shows whenever no total is set, so a determinate bar appears only when
            // Total is non-zero.
            if (updateMarquee) currentProgressObject.ShowMarquee = currentProgressObject.Total == 0;

            return currentProgressObject;
        }
    }
}
