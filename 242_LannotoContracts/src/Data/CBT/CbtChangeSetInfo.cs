namespace Lannoto.Contracts.Data.CBT
{
  using Lannoto.Contracts.Interfaces.Logging;
  using System;
  using System.Text;

  /// <summary>
  /// Changed-Block Tracking ChangeSet Information.
  /// A ChangeSet is a single range of change-tracking, all changes in between are logged to this change set instance
  /// A single changeset is always for the same drive id on the same virtual machine. ( not top level )
  /// </summary>
  public class CbtChangeSetInfo
  {
    public string StartStopRefId { get; set; }
    public string Id { get; set; }
    public string PreviousChangeSetId { get; set; }
    public CbtWriterRotator TrackingFile { get; private set; }

    private readonly string rootPath;
    private readonly string vmId;
    private readonly string driveId;

    /// <summary>Changes from Win32 driver</summary>
    private long changeCountWin32;
    /// <summary>Changes from CSV intercept driver</summary>
    private long changeCountCsv;
    /// <summary>Changes from DiskPattern driver</summary>
    private long changeCountDiskPattern;
    /// <summary>Changes from VSS intercept driver</summary>
    private long changeCountVss;

    public DateTime StartDateTime { get; set; }

    public DateTime StopDateTime { get; set; }

    /// <summary>
    /// Path on the localhost supervisor for the tracking file
    /// </summary>
    public string FullPath { get; set; }

    /// <summary>
    /// Changesets are per drive etc.
    /// </summary>
    public CbtChangeSetInfo(string id, string startStopRefId, string vmId, string driveId, string rootPath)
    {
      this.StartStopRefId = startStopRefId;
      // Prefixes "set-" only when it is missing, so "abc" and "set-abc" both become "set-abc" and
      // the prefix is never doubled.
      this.Id = id.StartsWith("set-") ? id : ("set-" + id);
      this.vmId = vmId;
      this.driveId = driveId;
      this.rootPath = rootPath;
      // A new changeset starts Closed, so WriteTrackedChange only logs and drops entries until
      // Open has created the tracking file.
      this.Status = State.Closed;
      // FullPath nests as rootPath\vmId\driveId, e.g. "C:\cbt", "vm1", "d0" gives "C:\cbt\vm1\d0".
      this.FullPath = System.IO.Path.Combine(rootPath, System.IO.Path.Combine(vmId, driveId));
    } //mthd

    #region status

    public enum State
    {
      /// <summary>New writes tracked against this changeset and will be added to disk</summary>
      Open,
      /// <summary>Not tracking any new writes, tracking file is complete</summary>
      Closed,
      /// <summary>This changeset is going to be deleted from disk after any task(s) are completed (this is not yet implemented)</summary>
      Deleted
    }

    public State Status { get; private set; }

    /// <summary>
    /// Start the changeset for real-time changes
    /// </summary>
    public void Open()
    {
      try
      {
        // A fresh writer is built on every Open, so the changeset's write target is replaced each
        // time Open is called.
        this.TrackingFile = new CbtWriterRotator(this.StartStopRefId, this.Id, this.vmId, this.driveId, this.rootPath);
        this.TrackingFile.Initialize();
      }
      catch (Exception Ex)
      {
        throw new Exception("Changeset open exception", Ex);
      } //catch

      // Status becomes Open only after Initialize succeeds; if the writer fails, the changeset
      // keeps its previous status and the original error is the inner exception.
      this.Status = State.Open;
      this.StartDateTime = DateTime.Now;
    } //mthd

    /// <summary>
    /// Stop the changeset to any new changes. this is used when our local snapshot is being deleted or a new snapshot is about to be generated
    /// </summary>
    public void Close()
    {
      // Status and stop time are set before the writer is closed, so even when CloseWriter throws,
      // the changeset is already Closed and later writes are refused.
      this.Status = State.Closed;
      this.StopDateTime = DateTime.Now;
      try
      {
        // TrackingFile is only assigned by Open, so closing a changeset that was never opened
        // throws here and is rethrown wrapped.
        this.TrackingFile.CloseWriter();
      }
      catch (Exception Ex)
      {
        throw new Exception("ChangeSet close exception", Ex);
      } //catch
    } //mthd

    /// <summary>
    /// Marks the changeset as deleted. It cannot be re-opened after deletion, use where we have completely migrated the tracking names to a server and doen't need them anymore
    /// </summary>
    /// <param name="error">This function swallows any exceptions that it finds (can't do anything about it and return status == deleted).  The will return in the error object</param>
    /// <returns>True: Changeset deleted / False: Exceptions occured and changeset has an error status</returns>
    public bool Delete(out Exception error)
    {
      // Only the status changes here; nothing in the shown body can throw, so the result is always
      // true and error is null.
      this.Status = State.Deleted;
      error = null;
      try
      {
        return true;
      }
      catch (Exception Ex)
      {
        error = Ex;
        return false;
      } //catch
    } //mthd

    #endregion status

    #region trackingwriter

    public void WriteTrackedChange(string cbtEntry, ILogProvider logProvider)
    {
      //check if we can track this entry to the file, or alert unlucky consumer
      if ((int)this.Status == (int)State.Open)
      {
        // The status is checked without a lock, so a concurrent Close can make this write reach a
        // writer that has just been closed.
        this.TrackingFile.WriteEntry(cbtEntry);
      } //if
      else
      {
        logProvider?.Trace("ChangeSetInfo.WriteTrackedChange", "Changeset file is not open, Id: " + this.Id + " DriveId: " + driveId);
      } //else
    } //mthd

    #endregion trackingwriter

    #region ToStringAndCounting

    public override string ToString()
    {
      var retVal = new StringBuilder();
      retVal.AppendLine("ChangeSetInfo Id: " + this.Id);
      retVal.AppendLine("StartStopRefId: " + this.StartStopRefId);
      retVal.AppendLine("PreviousChangeSetId: " + this.PreviousChangeSetId);
      retVal.AppendLine("vmId: " + this.vmId);
      retVal.AppendLine("driveId: " + this.driveId);
      retVal.AppendLine("RootPath: " + this.rootPath);
      retVal.AppendLine("FullPath: " + this.FullPath);
      retVal.AppendLine("Status: " + this.Status.ToString());
      // Times use a fixed day-first format; a changeset that was never opened or closed shows
      // DateTime.MinValue as 01/01/0001 00:00:00.
      retVal.AppendLine("StartDateTime: " + this.StartDateTime.ToString("dd/MM/yyyy HH:mm:ss"));
      retVal.AppendLine("StopDateTime: " + this.StopDateTime.ToString("dd/MM/yyyy HH:mm:ss"));
      return retVal.ToString();
    } //mthd

    public void IncrementChangeCount(int changeType)
    {
      switch (changeType)
      {
        // Codes map 1 Win32, 2 VSS, 3 CSV, 4 DiskPattern; any other value is ignored and counted
        // nowhere.
        case 1: changeCountWin32++; break;
        case 2: changeCountVss++; break;
        case 3: changeCountCsv++; break;
        case 4: changeCountDiskPattern++; break;
      } //switch
    } //mthd

    public bool MainRuleEmpty()
    {
      // True only when Win32 and CSV saw nothing but VSS or DiskPattern did, e.g. Win32 0, CSV 0,
      // VSS 5 gives true; all four at zero gives false.
      return (changeCountCsv == 0) && (changeCountWin32 == 0) && (changeCountDiskPattern != 0 || changeCountVss != 0);
    } //mthd

    public long TotalChangeCount()
    {
      // Counters are plain long fields incremented without a lock, so concurrent increments may
      // lose counts.
      return changeCountWin32 + changeCountVss + changeCountCsv + changeCountDiskPattern;
    } //mthd

    public void LogChangeCounts(ILogProvider logger)
    {
      if (logger != null)
      {
        logger.Trace("ChangeSetInfo.LogChangeCounts", "Changeset counts: Win32: " + changeCountWin32.ToString());
        logger.Trace("ChangeSetInfo.LogChangeCounts", "Changeset counts: VSS  : " + changeCountVss.ToString());
        logger.Trace("ChangeSetInfo.LogChangeCounts", "Changeset counts: CSV  : " + changeCountCsv.ToString());
        logger.Trace("ChangeSetInfo.LogChangeCounts", "Changeset counts: Disk : " + changeCountDiskPattern.ToString());
      } //if
    } //mthd

    #endregion ToStringAndCounting
  } //class
} //ns
