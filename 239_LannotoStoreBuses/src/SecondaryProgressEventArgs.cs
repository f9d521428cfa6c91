/*
 * Carries one progress report, made of an operation type, processed and total units, and an
 * optional error, and maps it onto progress objects of other layers. Every factory and public
 * constructor ends in the private constructor, which clamps processed units to the total. The
 * derived flags sort a report into error, marquee (no usable total) or complete, and the
 * conversion methods use them to fill a BaseProgressObject or a backup progress state, or to build
 * a report from a restore progress. Error is the only field that can change after construction,
 * and setting it changes IsError and every flag built on it.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Store.Buses
{
    /// <summary>
    /// Represents secondary operations and their progress reported by bus communications in a dynamic fashion.
    /// </summary>
    public class SecondaryProgressEventArgs : EventArgs
    {
        /// <summary>
        /// If not null this operation should be considered erroneous. The abort reason can usually be found here.
        /// </summary>
        public Exception Error;

        /// <summary>
        /// The type of the operation.
        /// </summary>
        public readonly OperationType Operation;

        /// <summary>
        /// Work units processed at the moment. Should never be greater than <see cref="TotalUnits"/>.
        /// </summary>
        public readonly long ProcessedUnits;

        /// <summary>
        /// Total work units. Can be zero if unavailable. If more than zero, progress information can be provided using <see cref="ProcessedUnits" />.
        /// </summary>
        public readonly long TotalUnits;

        /// <summary>
        /// Covers Migrating, MigrateSucceeded and MigrateError; MigrateWarning is not included.
        /// </summary>
        public bool MigrationOperation => Operation == OperationType.MigrateError || Operation == OperationType.Migrating || Operation == OperationType.MigrateSucceeded;

        /// <summary>
        /// Whether this operation is just an error and nothing more.
        /// </summary>
        public bool IsError => Error != null;

        /// <summary>
        /// Whether the progress information provided is fully trustworthy or whether this operation is just a proof of life with an error attached.
        /// </summary>
        public bool IsProgressAvailable => !this.IsError && this.TotalUnits > 0;

        /// <summary>
        /// False whenever TotalUnits is zero or an error is set, even if the counts match:
        /// CreateOperationComplete(op, 0) yields 0 of 0, which is not complete.
        /// </summary>
        public bool IsOperationComplete => this.IsProgressAvailable && this.ProcessedUnits >= this.TotalUnits;

        /// <summary>
        /// Always the negation of IsProgressAvailable: a report with an error, or with a total of
        /// zero or less, is shown without numbers.
        /// </summary>
        public bool IsMarquee => this.IsError || this.TotalUnits <= 0;

        /// <summary>
        /// Error and marquee reports carry 0 of 0; CreateOperationComplete sets processed equal to
        /// total, so with the default of 1 it reads as complete.
        /// </summary>
        public static SecondaryProgressEventArgs CreateError(OperationType operation, Exception error) => new SecondaryProgressEventArgs(operation, 0, 0, error);
        public static SecondaryProgressEventArgs CreateOperationComplete(OperationType operation, long totalUnits = 1) => new SecondaryProgressEventArgs(operation, totalUnits, totalUnits, null);
        public static SecondaryProgressEventArgs CreateMarquee(OperationType operation) => new SecondaryProgressEventArgs(operation, 0, 0, null);
        /// <summary>
        /// Example: CreateProgress(op, 150, 100) stores 100 of 100 because the constructor clamps,
        /// and so it reads as complete.
        /// </summary>
        public static SecondaryProgressEventArgs CreateProgress(OperationType operation, long processedUnits, long totalUnits) => new SecondaryProgressEventArgs(operation, processedUnits, totalUnits, null);
        /// <summary>
        /// The only factory that combines counts with an error; a set error makes
        /// IsProgressAvailable and IsOperationComplete false whatever the counts are.
        /// </summary>
        public static SecondaryProgressEventArgs AssembleProgress(OperationType operation, long processedUnits, long totalUnits, Exception error) => new SecondaryProgressEventArgs(operation, processedUnits, totalUnits, error);

        /// <summary>
        /// The constructors of the older providers: an error, a count of units that are all done
        /// (zero gives a marquee, as CreateOperationComplete and CreateMarquee), and a progress.
        /// </summary>
        public SecondaryProgressEventArgs(OperationType operation, Exception error) : this(operation, 0, 0, error) { }
        public SecondaryProgressEventArgs(OperationType operation, long units) : this(operation, units, units, null) { }
        public SecondaryProgressEventArgs(OperationType operation, long processedUnits, long totalUnits) : this(operation, processedUnits, totalUnits, null) { }

        private SecondaryProgressEventArgs(OperationType operation, long processedUnits, long totalUnits, Exception error)
        {
            this.Operation = operation;
            // Math.Min keeps ProcessedUnits at or below TotalUnits: processed 5 with total 0
            // stores 0, and a negative total also pulls processed down to that negative value.
            this.ProcessedUnits = Math.Min(processedUnits, totalUnits);
            this.TotalUnits = totalUnits;
            this.Error = error;
        }

        /// <summary>
        /// Sets only AllowAbort and CurrentSubOperationCode from the operation. Restore leaves both
        /// as they were, and any operation not listed, such as Backup, LocalError or Download,
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private void ConvertCustomStuffToProgressObject(BaseProgressObject currentProgressObject)
        {
            switch (this.Operation)
            {
                case OperationType.BlockTransfer:
                case OperationType.Primary:
                {
                    // A finished block transfer or primary phase shows COMPLETING and can no
                    // longer be aborted.
                    if (this.IsOperationComplete)
                    {
                        currentProgressObject.AllowAbort = false;
                        currentProgressObject.CurrentSubOperationCode = "COMPLETING";
                    }
                    else
                    {
                        // ConvertToProgressObject calls this method only when IsError is false, so
                        // on that path AllowAbort becomes true here.
                        currentProgressObject.AllowAbort = !this.IsError;
                        currentProgressObject.CurrentSubOperationCode = "TRANSFERRINGDATA";
                    }
                    break;
                }
                case OperationType.CheckingChanges:
                case OperationType.Reader:
                {
                    // Abort stays allowed while checking is unfinished; a marquee report is never
                    // complete, so it also allows abort.
                    currentProgressObject.AllowAbort = !this.IsError && !this.IsOperationComplete;
                    currentProgressObject.CurrentSubOperationCode = "CHECKINGCHANGEDDATA";
                    break;
                }
                case OperationType.InlineRetention:
                case OperationType.Retention:
                {
                    currentProgressObject.AllowAbort = false;
                    currentProgressObject.CurrentSubOperationCode = "INLINERETENTION";
                    break;
                }
                case OperationType.SanityCheck:
                case OperationType.OperationComplete:
                case OperationType.All:
                {
                    currentProgressObject.AllowAbort = false;
                    currentProgressObject.CurrentSubOperationCode = "COMPLETING";
                    break;
                }
                case OperationType.Migrating:
                case OperationType.MigrateSucceeded:
                {
                    currentProgressObject.AllowAbort = !IsError && !IsOperationComplete;
                    currentProgressObject.CurrentSubOperationCode = "MIGRATING";
                    break;
                }
                // Same sub-operation code as Migrating, but abort is always off.
                case OperationType.MigrateWarning:
                case OperationType.MigrateError:
                {
                    currentProgressObject.AllowAbort = false;
                    currentProgressObject.CurrentSubOperationCode = "MIGRATING";
                    break;
                }
                case OperationType.UserAbort:
                {
                    currentProgressObject.CurrentSubOperationCode = "ABORTING";
                    currentProgressObject.AllowAbort = false;
                    break;
                }
                // Restore keeps whatever sub-operation code and abort flag the progress object
                // already had.
                case OperationType.Restore:
                {
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException($"{this.Operation} is not supported");
            }
        }

        /// <summary>
        /// Error reports are handled without looking at the operation, so an error paired with an
        /// otherwise unsupported operation does not throw. Other reports get the per-operation
        /// fields first and then either the marquee or the counts.
        /// </summary>
        public void ConvertToProgressObject(BaseProgressObject progressObject)
        {
            if (this.IsError)
            {
                progressObject.CurrentSubOperationCode = "ABORTING";
                progressObject.AllowAbort = false;
                progressObject.ShowMarquee = true;
                progressObject.Total = 0;
                progressObject.Current = 0;
            }
            else
            {
                ConvertCustomStuffToProgressObject(progressObject);

                if (this.IsMarquee)
                {
                    progressObject.ShowMarquee = true;
                    progressObject.Total = 0;
                    progressObject.Current = 0;
                }
                else
                {
                    // Example: CreateProgress(BlockTransfer, 40, 100) ends with TRANSFERRINGDATA,
                    // abort allowed, no marquee, Total 100 and Current 40.
                    progressObject.ShowMarquee = false;
                    progressObject.Total = this.TotalUnits;
                    progressObject.Current = this.ProcessedUnits;
                }
            }
        }

        public static SecondaryProgressEventArgs ConvertToAosRestoreProgress(Store.Operation.Essential.Contracts.Progress.SecondaryRestoreProgress progress)
        {
            // The constructor clamps Current to Total, so a restore reporting 120 of 100 becomes
            // 100 of 100.
            return CreateProgress(OperationType.Restore, progress.Current, progress.Total);
        }

        public static Store.Operation.Essential.Contracts.Progress.SecondaryBackupProgress ConvertToSblBackupProgress(SecondaryProgressEventArgs args)
        {
            // Counts are copied first and zeroed below for states that show no numbers. Error is
            // not consulted directly, but it makes IsOperationComplete false.
            var progress = new Store.Operation.Essential.Contracts.Progress.SecondaryBackupProgress { Total = args.TotalUnits, Current = args.ProcessedUnits };
            switch (args.Operation)
            {
                case OperationType.BlockTransfer:
                {
                    // A complete transfer reports BlockTransferComplete with 0 of 0; an unfinished
                    // one keeps its counts, for example 40 of 100.
                    if (args.IsOperationComplete)
                    {
                        progress.OperationState = Store.Operation.Essential.Contracts.Progress.ProgressState.BlockTransferComplete;
                        progress.Total = 0;
                        progress.Current = 0;
                    }
                    else
                    {
                        progress.OperationState = Store.Operation.Essential.Contracts.Progress.ProgressState.TransferringData;
                    }

                    break;
                }
                case OperationType.CheckingChanges:
                {
                    progress.OperationState = Store.Operation.Essential.Contracts.Progress.ProgressState.CheckingChangeData;
                    break;
                }
                case OperationType.SanityCheck:
                {
                    progress.OperationState = Store.Operation.Essential.Contracts.Progress.ProgressState.Completing;
                    progress.Total = 0;
                    progress.Current = 0;
                    break;
                }
                case OperationType.OperationComplete:
                {
                    // Complete only with a positive total:
                    // CreateOperationComplete(OperationComplete) gives the OperationComplete
                    // state, while a marquee gives Completing; the counts are zeroed either way.
                    if (args.IsOperationComplete)
                    {
                        progress.OperationState = Store.Operation.Essential.Contracts.Progress.ProgressState.OperationComplete;
                    }
                    else
                    {
                        progress.OperationState = Store.Operation.Essential.Contracts.Progress.ProgressState.Completing;
                    }

                    progress.Total = 0;
                    progress.Current = 0;
                    break;
                }
                // Every other operation, including Restore, Primary and the migration types,
                // throws ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException($"{args.Operation} is not supported");
            }
            return progress;
        }

        /// <summary>
        /// Stored in a byte, with implicit values counting up from 0: EndTransferError is 30,
        /// Download is 31 and MainPhase is set to 32, while Abort shares 11 with UserAbort.
        /// Inserting a member before Download would shift Download to 32, the same value as
        /// MainPhase.
        /// </summary>
        public enum OperationType : byte
        {
            BlockTransfer = 0,
            InlineRetention,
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
            Backup,
            BackupFinish,
            BackupStart,
            BackupWrite,
            CentralizedBackup,
            Remove,
            RepositoryStatistics,
            Validate,
            RestoreError,
            RequestBlocks,
            Error,
            End,
            RequestBlocksAsync,
            Start,
            All,
            Primary,
            Reader,
            Retention,
            EndTransferError,
            // A restore client's download of the blocks it requested, reported to the server.
            Download,
            // The offsite server library's (264) names.
            Abort = UserAbort,
            MainPhase = 32,
        }
    }
}
