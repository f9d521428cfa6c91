/*
 * Carries one progress report from the secondary side as a readonly operation kind with processed
 * and total unit counts, plus a settable exception. Which constructor a sender uses depends on
 * whether the kind needs counts, an error or both. ConvertToProgressObject writes a report into an
 * existing BaseProgressObject, mapping each kind to a sub-operation code, an abort permission,
 * counts and a marquee flag. ConvertToSblBackupProgress and ConvertToAosRestoreProgress translate
 * between these args and the backup and restore progress contracts, and the backup conversion
 * accepts only four kinds.
 */
using System;
using Lannoto.Store.Operation.Essential.Contracts.Progress;

namespace Lannoto.Store.Bus
{
  public class SecondaryProgressEventArgs : EventArgs
  {
    public enum OperationType : byte {
      BlockTransfer, //uses TotalUnits, ProcessedUnits
      SanityCheck, //no total or processed units. reported when sanity check started
      Restore, //to tell aos when the secondary is doing the restore
      OperationComplete, //no total or processed units. reported when operation is complete, before the end message is sent
      CheckingChanges, //uses TotalUnits, ProcessedUnits
      Migrating, //uses TotalUnits, ProcessedUnits
      MigrateSucceeded, //uses TotalUnits = 100
      MigrateWarning, //no total or processed units, uses Error
      MigrateError, //no total or processed units, uses Error
      LocalError,//no total or processed units, uses Error
      UserAbort //no total or processed units
    }

    public const string AbortingSubOperationCode = "ABORTING";

    public readonly SecondaryProgressEventArgs.OperationType Operation;
    public readonly long ProcessedUnits;
    public readonly long TotalUnits;
    /// <summary>
    /// Unlike the counts, Error is not readonly and can be replaced after construction; the
    /// counts-only constructors leave it null.
    /// </summary>
    public Exception Error;

    /// <summary>
    /// True for Migrating, MigrateSucceeded and MigrateError; MigrateWarning and every other kind
    /// give false.
    /// </summary>
    public bool MigrationOperation
    {
      get
      {
        return (Operation == OperationType.MigrateError || Operation == OperationType.Migrating || Operation == OperationType.MigrateSucceeded);
      }
    }

    /// <summary>
    /// Reports built with the (operation, error) constructor leave TotalUnits at 0, so they never
    /// have progress available.
    /// </summary>
    public bool IsProgressAvailable { get { return (TotalUnits > 0); } }

    /// <summary>
    /// Needs a positive total with ProcessedUnits at or past it: 100 of 100 or 120 of 100 is
    /// complete, 99 of 100 is not, and 0 of 0 is not.
    /// </summary>
    public bool IsOperationComplete {
      get { return (IsProgressAvailable && !(ProcessedUnits < TotalUnits)); }
    }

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
    /// Sets ProcessedUnits equal to TotalUnits, so MigrateSucceeded with 100 gives 100 of 100,
    /// which IsOperationComplete treats as finished.
    /// </summary>
    public SecondaryProgressEventArgs(OperationType operation, long totalUnits) : this(operation, totalUnits, totalUnits) { }
    /// <summary>
    /// Takes totalUnits before processedUnits, the reverse of the three-argument constructor, so
    /// arguments must not be carried over between the two unchanged.
    /// </summary>
    public SecondaryProgressEventArgs(OperationType operation, long totalUnits, long processedUnits, Exception error)
    {
      Operation = operation;
      TotalUnits = totalUnits;
      ProcessedUnits = processedUnits;
      Error = error;
    }

    /// <summary>
    /// Mutates currentProgressObject in place and returns that same instance, so one progress
    /// object is kept across reports. Restore changes only the marquee flag, every other handled
    /// kind sets code, abort flag and counts, and LocalError or an unknown value throws.
    /// </summary>
    public BaseProgressObject ConvertToProgressObject(BaseProgressObject currentProgressObject, bool updateMarquee = true)
    {
      switch (Operation)
      {
        case OperationType.BlockTransfer:
          // A finished transfer such as 500 of 500 shows as completing with zeroed counts and no
          // abort; 200 of 500 shows transferring data with the live counts.
          if(IsOperationComplete)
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
          // Abort is allowed only while work is known and unfinished: 40 of 100 allows it, while
          // 100 of 100 or a 0 total does not.
          currentProgressObject.AllowAbort = (TotalUnits > 0 && ProcessedUnits != TotalUnits);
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
          currentProgressObject.AllowAbort = (TotalUnits > 0 && ProcessedUnits != TotalUnits);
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
          currentProgressObject.CurrentSubOperationCode = AbortingSubOperationCode;
          currentProgressObject.AllowAbort = false;
          currentProgressObject.Total = 0;
          currentProgressObject.Current = 0;
          break;
        // Returns early and leaves code, counts and abort flag as they were, so only the marquee
        // is refreshed from the existing Total.
        case OperationType.Restore:
          if (updateMarquee)
          {
            currentProgressObject.ShowMarquee = currentProgressObject.Total == 0;  
          }
          return currentProgressObject;
        default:
          throw new ArgumentOutOfRangeException(Operation + " is not supported");
      }
      // The marquee shows whenever Total ended at 0, which covers each branch above that zeroed
      // the counts; with updateMarquee false the existing ShowMarquee stays.
      if (updateMarquee)
      {
        currentProgressObject.ShowMarquee = currentProgressObject.Total == 0;  
      }
      return currentProgressObject;
    }

    /// <summary>
    /// Convert our args, much like the ones from Aos, to a SecondaryBackupProgress object.
    /// This object can be given to Aos to properly update a backup job
    /// </summary>
    public static SecondaryBackupProgress ConvertToSblBackupProgress(SecondaryProgressEventArgs args)
    {
      // Counts are copied first, so BlockTransfer in progress and CheckingChanges keep them while
      // the other branches zero them.
      var progress = new SecondaryBackupProgress { Total = args.TotalUnits, Current = args.ProcessedUnits };
      switch (args.Operation) {
        case OperationType.BlockTransfer:
          if (args.IsOperationComplete) {
            progress.OperationState = ProgressState.BlockTransferComplete;
            progress.Total = 0;
            progress.Current = 0;
          }
          else {
            progress.OperationState = ProgressState.TransferringData;
          }
          break;
        case OperationType.CheckingChanges:
          progress.OperationState = ProgressState.CheckingChangeData;
          break;
        case OperationType.SanityCheck:
          //signals start of sanitycheck, set the default values
          progress.OperationState = ProgressState.Completing;
          progress.Total = 0;
          progress.Current = 0;
          break;
        case OperationType.OperationComplete:
          //if progress is complete, the overall process is complete
          //else a sanity check is starting
          if (args.IsOperationComplete) {
            progress.OperationState = ProgressState.OperationComplete;
          }
          else {
            progress.OperationState = ProgressState.Completing;
          }
          progress.Total = 0;
          progress.Current = 0;
          break;
        // Restore, the migration kinds, LocalError and UserAbort have no backup state here and
        // throw.
        default:
          throw new ArgumentOutOfRangeException(args.Operation+" is not supported");
      }
      return progress;
    }

    public static SecondaryProgressEventArgs ConvertToAosRestoreProgress(SecondaryRestoreProgress progress)
    {
      // Current becomes ProcessedUnits and Total becomes TotalUnits, giving a Restore report that
      // ConvertToProgressObject uses only for the marquee.
      return new SecondaryProgressEventArgs(OperationType.Restore, progress.Current, progress.Total);
    }
  }
}
