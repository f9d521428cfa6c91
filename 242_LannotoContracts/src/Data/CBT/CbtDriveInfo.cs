namespace Lannoto.Contracts.Data.CBT
{
  using Lannoto.Contracts.Interfaces.Logging;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;

  /// <summary>
  /// Contains the information about a drive for a virtual machine that we are tracking.
  /// </summary>
  public class CbtDriveInfo
  {
    /// <summary>
    /// Volatile so readers on other threads see the flag set inside the changeset lock without
    /// taking the lock themselves.
    /// </summary>
    private volatile bool isChangeSetAvailableForWrite;

    /// <summary>Identifier for this drive on the virtual machine</summary>
    public string Id { get; private set; }

    /// <summary>Local drive path to this virtual machine</summary>
    public string DrivePath { get; private set; }

    public string WildCardPath { get; set; }

    /// <summary>Drive path as seen from Vss</summary>
    public string VssDrivePath { get; set; }

    /// <summary>Drive path if this is a cluster based drive</summary>
    public string ClusterDrivePath { get; set; }

    /// <summary>Hyper-V drive but on the disk with crazy \\?\Disk#Pattern</summary>
    public string DiskPatternDrivePath { get; set; }

    /// <summary>List of changesets for this drive and virtual machine</summary>
    public List<CbtChangeSetInfo> ChangeSets { get; set; }

    /// <summary>Virtual machine that owns this drive</summary>
    public string VmId { get; private set; }

    /// <summary>
    /// The size of the tracking file on disk
    /// </summary>
    public long SizeOnDisk { get; set; }

    public CbtTrackingPath.Type DrivePathType { get; set; }

    public bool IsChangeSetAvailableForWrite
    {
      get { return this.isChangeSetAvailableForWrite; }
      private set { this.isChangeSetAvailableForWrite = value; }
    }

    /// <summary>
    /// Used to determine if this drive has been corruped last time we checked.
    /// Incorrect write position, id's, etc is temporary and should resolve with a new change set
    /// </summary>
    public ValidationStatus CbtValidationStatus { get; set; }

    /// <summary>
    /// Do we have an open snapshot?
    /// (Is the VmPathController the our drive reside on making a new changeset within interval?)
    /// </summary>
    public bool IsSnapshotOpen { get; set; }

    private readonly object changeSetListLock = new object();

    #region constructor

    /// <summary>
    /// Drives are per virtual machine
    /// </summary>
    public CbtDriveInfo(string driveId, string drivePath, string vmid, ILogProvider log)
    {
      if (log == null)
      {
        // Falls back to a blank provider so the path checks below can trace without null checks.
        log = new BlankLogProvider();
      }
      this.Id = driveId;
      this.DrivePath = drivePath;
      this.VmId = vmid;
      this.ChangeSets = new List<CbtChangeSetInfo>();
      this.IsSnapshotOpen = false;
      this.IsChangeSetAvailableForWrite = false;

      // Runs from the constructor, so a path that fails the CSV check throws and no drive object
      // is created.
      this.GetPathsForFilter(drivePath, log);
    } //mthd

    /// <summary>
    /// In the filter we need to know if this is a plain drive letter (VSS) or something else, and remove some of the generic drive stuff
    /// </summary>
    private void GetPathsForFilter(string drivePath, ILogProvider log)
    {
      // Work out what kind of path this is from its content.
      CbtTrackingPath.Type driveType;
      // The type comes back only through the out parameter and is stored after VerifyCsvPath, so a
      // failed check leaves DrivePathType unset.
      CbtTrackingPath.Process(drivePath, out driveType);

      // Make sure it is declared as clustered vs non-clustered as we have observed
      // this path type attribute is not always set in some clustered host configs showing as general unknown
      // which prevents VSS and additional CBT drivers from filtering events correctly.

      this.VerifyCsvPath(drivePath, driveType, log);
      this.DrivePathType = driveType;
      // Strips the root, e.g. "C:\VMs\disk.vhdx" becomes "VMs\disk.vhdx" and the wildcard path
      // "*\VMs\disk.vhdx", which matches the file on any volume root.
      string removeSystemPath = drivePath.Substring(Path.GetPathRoot(drivePath).Length);
      this.WildCardPath = @"*\" + removeSystemPath;

      // Only Unknown paths get VSS and disk-pattern forms and only Win32Cluster gets a cluster
      // form; other types leave all three null.
      if (driveType == CbtTrackingPath.Type.Unknown)
      {
        //raw driver letter from vss snapshot
        //the wildcard path is bang on
        this.VssDrivePath = CbtTrackingPath.VssPathHeader + removeSystemPath;
        this.DiskPatternDrivePath = CbtTrackingPath.DiskPathHeader + removeSystemPath;
      } //if
      else if (driveType == CbtTrackingPath.Type.Win32Cluster)
      {
        this.ClusterDrivePath = CbtTrackingPath.ReplaceWin32Cluster(drivePath);
      } //else if
    } //mthd

    /// <summary>
    /// Need to known if this is CSV and clustered path, as Change Block Tracking has been observed to get both of these attributes the wrong way round.
    /// </summary>
    private void VerifyCsvPath(string drivePath, CbtTrackingPath.Type driveType, ILogProvider log)
    {
      bool pathIsOnCsv;
      try
      {
        // A failed lookup is treated as not on CSV rather than stopping construction.
        pathIsOnCsv = CbtTrackingPath.ClusterIsPathOnSharedVolume(drivePath);
      }
      catch (Exception Ex)
      {
        log.Trace(nameof(VerifyCsvPath), "CbtTrackingPath.ClusterIsPathOnSharedVolume returned exception: " + Ex.Message);
        log.Trace(nameof(VerifyCsvPath), "Assuming drivePath is not on CSV");
        pathIsOnCsv = false;
      }
      log.Trace(nameof(VerifyCsvPath), "pathIsOnCsv: " + pathIsOnCsv.ToString());
      log.Trace(nameof(VerifyCsvPath), "driveType: " + driveType.ToString());

      // Passes only when CSV membership and the Win32Cluster type agree; either mismatch throws.
      if (!pathIsOnCsv && driveType != CbtTrackingPath.Type.Win32Cluster)
      {
        log.Trace(nameof(VerifyCsvPath), "drivePath is not a cluster path, nothing to verify");
        return; // all good this isn't a cluster path and doesn't contain a cluster path. No need to check any further.
      }
      else if (pathIsOnCsv && driveType == CbtTrackingPath.Type.Win32Cluster)
      {
        log.Trace(nameof(VerifyCsvPath), "drivePath is a correct cluster path");
        return; // all good this is a valid cluster path. No need to check any further
      }
      log.Trace(nameof(VerifyCsvPath), "drivePath does not satisfy csv checks, throwing exception");
      throw new Exception("VerifyCsvPath failed for " + drivePath);
    }

    #endregion constructor

    #region changeset

    public void AddChangeSet(CbtChangeSetInfo changeSet, ILogProvider logProvider)
    {
      lock (changeSetListLock)
      {
        // Links each new changeset to the one added before it, so the list forms a chain; the
        // first one gets an empty previous id.
        changeSet.PreviousChangeSetId = (this.ChangeSets.Count == 0) //if there are no changesets before this one then previous id is N/A
            ? string.Empty //if this is the first changeset then the previous one is the ""
            : (this.ChangeSets.Last().Id); //if there are changesets then previous id is the id of the last changeset
        // Duplicates are not checked; adding the same instance twice links it to itself.
        this.ChangeSets.Add(changeSet);
        // Once set true this flag is never cleared by this class.
        this.IsChangeSetAvailableForWrite = true;
      }
    } //mthd

    public void CloseChangeSet(CbtChangeSetInfo changeSet, ILogProvider logProvider)
    {
      lock (changeSetListLock)
      {
        // Held under the list lock so closing never interleaves with adding, listing or dumping
        // changesets.
        changeSet.Close(); //changeset might throw even tho is will set the dead bool to end tracking
      }
    } //method

    #endregion changeset

    /// <summary>
    /// Tacks a new verification state for this disk, (this state is drive based and not changeset based as we need to inform tasks)
    /// </summary>
    /// <param name="newState">New informaton about the status of this drives tracking</param>
    public void SetValidationStatus(ValidationStatus newState)
    {
      //only update if we have a new stat that overrides the current stat, health will just be ignored
      if ((int)newState >= (int)this.CbtValidationStatus)
      {
        this.CbtValidationStatus = newState;
      }
    } //mthd

    public void ResetValidationStatus()
    {
      this.CbtValidationStatus = ValidationStatus.Healthy;
    }

    #region debugprint

    public override string ToString()
    {
      try
      {
        var retVal = "Drive info for " + this.DrivePath + "\r\n";
        retVal += "VmId: " + this.VmId + "\r\n";
        retVal += "Id: " + this.Id + "\r\n";
        retVal += "WildCardPath: " + this.WildCardPath + "\r\n";
        retVal += "VssDrivePath: " + this.VssDrivePath + "\r\n";
        retVal += "ClusterDrivePath: " + this.ClusterDrivePath + "\r\n";
        retVal += "SizeOnDisk: " + this.SizeOnDisk.ToString() + "\r\n";
        retVal += "DrivePathType: " + this.DrivePathType.ToString() + "\r\n";
        retVal += "ValidationStatus: " + this.CbtValidationStatus.ToString() + "\r\n";
        retVal += "IsSnapshotOpen: " + this.IsSnapshotOpen.ToString() + "\r\n";
        // The count is read before the lock, so it can differ from the entries listed below if a
        // changeset is added in between.
        retVal += "TotalChangesets: " + this.ChangeSets.Count.ToString() + "\r\n";
        lock (this.changeSetListLock)
        {
          foreach (var changeSetInfo in this.ChangeSets)
          {
            retVal += "-----";
            retVal += changeSetInfo;
          } //foreach
        }
        return retVal;
      }
      catch (Exception Ex)
      {
        return "Cannot convert driveInfo to string: " + Ex.Message;
      } //catch
    } //mthd

    #endregion debugprint

    /// <summary>
    /// Return a  list of open change sets from the current ChangeSets
    /// </summary>
    /// <returns>list of open change sets</returns>
    public List<CbtChangeSetInfo> GetOpenChangeSets()
    {
      lock (changeSetListLock)
      {
        // Returns a copy, so callers can iterate it without holding the lock while the list keeps
        // changing.
        return this.ChangeSets
            .Where(cs => cs.Status == CbtChangeSetInfo.State.Open)
            .ToList();
      }
    }
  } //class
} //ns
