/*
 * Works out where each backed-up Hyper-V file is restored to, and then finishes the restore. For
 * the older file layout, GetDestFile maps each file to a destination and records old-to-new path
 * and GUID pairs in a sorted list that the caller owns. It also keeps a private dictionary of
 * snapshot GUIDs that later differencing-disk calls read. PostRestoreMethods turns that list into
 * before/after pairs and applies them to configuration files and VSS metadata, repoints
 * differencing-disk parents, hands the metadata to the VSS restore provider, handles links and
 * ends the restore. For the 2016 layout, GetDestFile2016 fills a source-to-destination mapping,
 * Get2016Stream creates each empty disk file, and PostRestoreOperations2016 imports the VM from
 * the mapped definition file. The private helpers read fields that only PostRestoreMethods sets,
 * so they can run only through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.IO.Paths;
using Lannoto.Base.Streams;
using Lannoto.Base.Streams.VirtualDiskStream;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5 {
  public class SharedRestoreOperations {
    /// <summary>
    /// Supplies VirtualMachineSystemId, the GUID that config file names are compared against to
    /// tell the main VM apart from its snapshots.
    /// </summary>
    private readonly Job job;
    private readonly IProviderFactory providerFactory;
    private readonly ILogProvider logger;

    /// <summary>
    /// This field and the next three stay null until PostRestoreMethods assigns them from its
    /// arguments.
    /// </summary>
    private IVssRestoreProvider vssRestoreProvider;
    private string vssMetadata;

    private RestoreParameters restoreParameters;

    private List<string> restoredFileList;

    /// <summary>
    /// Maps a snapshot GUID to its fresh replacement. It is filled only for snapshot config files
    /// whose GUID is neither the VM's own nor its BackupSnapshot form, and read when naming
    /// differencing disks. It lasts as long as the instance, so its entries carry over between
    /// GetDestFile calls.
    /// </summary>
    private readonly Dictionary<string, string> snapshotGuidSubstitutions;

    public SharedRestoreOperations(Job job, IProviderFactory providerFactory, ILogProvider logger) {
      this.job = job;
      this.providerFactory = providerFactory;
      // Falls back to a blank provider so that Log and the region calls never need a null check.
      this.logger = logger ?? new BlankLogProvider();

      snapshotGuidSubstitutions = new Dictionary<string, string>();
    }

    /// <summary>
    /// Labels each trace with the runtime type and the method name, and passes the exception only
    /// when one is given.
    /// </summary>
    private void Log(string methodName, string message, Exception ex = null) {
      if (ex == null) {
        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(),
          methodName), message);
        return;
      }

      logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(),
        methodName), message, ex);
    }

    /// <summary>
    /// Adds " (n)" before the last extension until no destination value in substitutions matches,
    /// ignoring case. Each try is built from the original destFile, so suffixes never stack. For
    /// example, if C:\VHD\disk.vhdx and disk (1).vhdx are both taken, the result is disk (2).vhdx.
    /// Only values are compared, not keys. A name with no dot makes LastIndexOf return -1, so
    /// Substring throws once a duplicate is found.
    /// </summary>
    protected string CheckDuplicates(string destFile, SortedList<string, string> substitutions) {
      var methodName = MethodBase.GetCurrentMethod().Name;

      var newDestFile = destFile;

      Log(methodName, "Checking duplicates for: " + destFile);

      var duplicateCount = 1;

      while (substitutions.Any(kvp => kvp.Value.Equals(newDestFile, StringComparison.OrdinalIgnoreCase))) {
        newDestFile = destFile.Substring(0, destFile.LastIndexOf('.')) + " (" + duplicateCount + ")" +
                      destFile.Substring(destFile.LastIndexOf('.'));

        Log(methodName, "Found duplicate! Now trying with: " + newDestFile);

        duplicateCount++;
      }

      return newDestFile;
    }

    /// <summary>
    /// Returns the restore path for one backed-up file and records pairs in substitutions for
    /// PostRestoreMethods. Results depend on call order: a .vsv, .bin or differencing disk only
    /// gets a new GUID if its config file was processed earlier.
    /// </summary>
    public string GetDestFile(RestoreParameters restoreParams, SortedList<string, string> substitutions,
      string fileOnBackupDrive, string theoreticalDestFile, string newGuid, string defaultGuid) {
      string destFile;

      var methodName = MethodBase.GetCurrentMethod().Name;

      Log(methodName, "Getting destination file for: " + fileOnBackupDrive);

      // Disks, ISOs and .vfd files go flat into VhdRestorePath under their backup file name. Only
      // Hyper-V disks are deduplicated against existing destinations.
      if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive) || SourceFileTypes.IsIsoFile(fileOnBackupDrive) ||
          fileOnBackupDrive.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase)) {
        destFile = BasicPathOps.AddSlash(restoreParams.VhdRestorePath);
        destFile += Paths.GetFileName(fileOnBackupDrive);

        if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive)) {
          destFile = CheckDuplicates(destFile, substitutions);
        }
      }
      else if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1 ||
               theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) > -1) {
        string helper;

        // Set when both folders appear and \Snapshots\ comes after \Virtual Machines\. In that
        // case the path is kept from the last \Snapshots\ onward. For example, ...\Virtual
        // Machines\Snapshots\s.xml becomes <MainRestorePath>\Snapshots\s.xml.
        var vmVsSnapInString = false;

        if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1 &&
            theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) > -1 &&
            theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) >
            theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase)) {
          vmVsSnapInString = true;
        }

        if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1 &&
            !vmVsSnapInString) {
          helper =
            theoreticalDestFile.Substring(
              theoreticalDestFile.LastIndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase));
        }
        else {
          helper =
            theoreticalDestFile.Substring(theoreticalDestFile.LastIndexOf("\\Snapshots\\",
              StringComparison.OrdinalIgnoreCase));
        }

        // The slash is removed because helper already starts with a backslash.
        destFile = BasicPathOps.RemoveSlash(restoreParams.MainRestorePath);
        destFile += helper;
      }
      else {
        // The error code and the offending path are joined by the "|^|" separator.
        throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_001|^|" + fileOnBackupDrive);
      }

      // For config files, the GUID is the backup file name without its extension. It decides which
      // GUID in the destination path is swapped.
      if (SourceFileTypes.IsConfigFile(theoreticalDestFile)) {
        var backupGuid = Paths.GetFileName(fileOnBackupDrive);
        backupGuid = backupGuid.Substring(0, backupGuid.LastIndexOf('.'));

        //if a different guid than current one
        if (!backupGuid.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase)) {
          // A fresh upper-case GUID is made even on branches that don't use it.
          var newSnapshotGuid2 = Guid.NewGuid().ToString();
          newSnapshotGuid2 = newSnapshotGuid2.ToUpperInvariant();

          //means the current guid is a snapshot
          if (backupGuid.Equals(job.VirtualMachineSystemId + "-BackupSnapshot",
            StringComparison.OrdinalIgnoreCase)) {
            // For the VM's own BackupSnapshot config, the VM GUID in the path becomes newGuid. The
            // substitution is keyed by defaultGuid, not by backupGuid, and it is added only once.
            destFile = destFile.Replace(job.VirtualMachineSystemId, newGuid);

            if (!substitutions.ContainsKey(defaultGuid)) {
              Log(methodName, "Adding BackupSnapshot substitution: " + backupGuid + ", " + newSnapshotGuid2);
              substitutions.Add(defaultGuid, newSnapshotGuid2);
            }
          }
          else {
            // For any other snapshot, the GUID is recorded both in substitutions and in
            // snapshotGuidSubstitutions. That lets later .vsv/.bin files and differencing disks
            // get the same new GUID.
            destFile = destFile.Replace(backupGuid, newSnapshotGuid2);

            if (!substitutions.ContainsKey(backupGuid)) {
              Log(methodName, "Adding GUID substitution: " + backupGuid + ", " + newSnapshotGuid2);
              substitutions.Add(backupGuid, newSnapshotGuid2);

              snapshotGuidSubstitutions.Add(backupGuid, newSnapshotGuid2);
            }
          }
        }
        else {
          // Replace is case-sensitive. If the path holds the VM GUID only in lower case, the
          // lower-case form is what gets swapped. For example, with id "AB-1", "...\ab-1.xml" is
          // the form replaced.
          var mainVmHelper = job.VirtualMachineSystemId;

          if (!destFile.Contains(job.VirtualMachineSystemId) && (destFile.Contains(job.VirtualMachineSystemId.ToLower()))) {
            mainVmHelper = job.VirtualMachineSystemId.ToLower();
          }

          destFile = destFile.Replace(mainVmHelper, newGuid);

          if (!substitutions.ContainsKey(job.VirtualMachineSystemId)) {
            Log(methodName, "Adding MAIN GUID substitution: " + backupGuid + ", " + newGuid);
            substitutions.Add(job.VirtualMachineSystemId, newGuid);
          }
        }

        // Maps the old config folder to the new one, both with a trailing slash. The pair is added
        // only the first time that folder is seen.
        if (!substitutions.ContainsKey(BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile)))) {
          Log(methodName,
            "Adding folder name substitution: " + BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile)) +
            ", " + BasicPathOps.AddSlash(Paths.GetDirectoryName(destFile)));
          substitutions.Add(BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile)),
            BasicPathOps.AddSlash(Paths.GetDirectoryName(destFile)));
        }
      }
      else {
        // These files are named after a snapshot GUID. The name is looked up as a key in
        // substitutions, and at most the first match is applied, because of the break.
        if (fileOnBackupDrive.EndsWith(".vsv", StringComparison.OrdinalIgnoreCase) ||
            fileOnBackupDrive.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) ||
            SourceFileTypes.IsIsoFile(fileOnBackupDrive)) {
          var snapshotGuid2 = Paths.GetFileName(fileOnBackupDrive);
          snapshotGuid2 = snapshotGuid2.Substring(0, snapshotGuid2.LastIndexOf('.'));

          foreach (var snapshotGuidSub in substitutions.Where(kvp => kvp.Key == snapshotGuid2)) {
            destFile = destFile.Replace(snapshotGuidSub.Key, snapshotGuidSub.Value);

            break;
          }
        }
        else if (SourceFileTypes.IsHyperVDifferencingDisk(fileOnBackupDrive)) {
          // Every recorded snapshot GUID is swapped into the disk path, and the path is
          // deduplicated again after each swap.
          foreach (var snapshotGuidSub in snapshotGuidSubstitutions) {
            destFile = destFile.Replace(snapshotGuidSub.Key, snapshotGuidSub.Value);

            destFile = CheckDuplicates(destFile, substitutions);
          }
        }

        // Non-config files map their full theoretical path to the destination. The first mapping
        // for a path is the one kept.
        if (!substitutions.ContainsKey(theoreticalDestFile)) {
          Log(methodName, "Adding DestFile substitution: " + theoreticalDestFile + ", " + destFile);
          substitutions.Add(theoreticalDestFile, destFile);
        }
      }

      Log(methodName, "Returning DestFile as: " + destFile);

      return destFile;
    }

    /// <summary>
    /// Applies the before/after pairs in stages. First it rewrites the config files through
    /// RestoreAs and rewrites the metadata. Then it repoints each restored disk's parent. Last, it
    /// derives folder pairs for avhd/avhdx entries and runs RestoreAs and the metadata rewrite a
    /// second time. A failure to read one disk's parent does not stop the loop. It is reported
    /// through setParentError, where the last failure wins, and that disk is treated as having no
    /// parent. Any other failure is wrapped as _002.
    /// </summary>
    private void PerformSubstitutions(List<string[]> beforeAfterList, out Exception setParentError) {
      var methodName = MethodBase.GetCurrentMethod().Name;

      setParentError = null;

      Log(methodName, "Performing substitutions...");

      try {
        providerFactory.HyperVConfigParser.GetSnapshotDataRoot(restoreParameters.MainRestorePath, logger);

        // The power-on time is only replaced for sandbox restores.
        if (restoreParameters.SandboxRestore) {
          Log(methodName, "Replacing Last Powered On Time");
          providerFactory.HyperVConfigParser.ReplacePoweredOnTime(restoreParameters.MainRestorePath, logger);
        }

        foreach (var entry in beforeAfterList) {
          Log(methodName, "Before/After Entry: " + entry[0] + ", " + entry[1]);
        }

        providerFactory.HyperVConfigParser.RestoreAs(restoreParameters.MainRestorePath, beforeAfterList,
          restoreParameters.DisableNicCard, logger);

// ReSharper disable once MergeIntoPattern
        if (vssMetadata != null && !String.IsNullOrEmpty(vssMetadata)) {
          logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(),
            methodName), "Listing metadata before substitutions");
          Log(methodName, vssMetadata);
          logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(),
            methodName), "Listing metadata before substitutions");
        }

        // Pairs are applied in list order, so an earlier pair can change text that a later pair
        // would have matched. PostRestoreMethods sets that order.
        foreach (var entry in beforeAfterList) {
          vssMetadata = vssMetadata.Replace(entry[0], entry[1]);
        }

        Log(methodName, "Checking if any (A)VHD(X) parent disks need to be updated...");

        foreach (var restoredFile in restoredFileList.Where(SourceFileTypes.IsFileHyperVDisk)) {
          Log(methodName, "Checking: " + restoredFile);

          var hasParentHardDisk = false;
          var parentHardDiskPathRelative = "";
          var parentHardDiskPathVolume = "";
          var parentHardDiskPathFull = "";

          try {
            logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(),
              methodName), "Getting parent paths for: " + restoredFile);

            providerFactory.VhdUtilities.GetParentPaths(restoredFile, ref hasParentHardDisk,
              ref parentHardDiskPathRelative, ref parentHardDiskPathVolume,
              ref parentHardDiskPathFull, logger);

            logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(),
              methodName), "Completed getting parent paths for: " + restoredFile);
          }
          catch (Exception prob) {
            hasParentHardDisk = false;

            Log(methodName, "CANNOT CHECK WHETHER DISK HAS PARENT", prob);

            setParentError = new Exception("ALTERR_SHAREDRESTOREOPERATIONS_999", prob);
          }

          if (!hasParentHardDisk) {
            Log(methodName, "Disk has no parent");

            continue;
          }

          Log(methodName, "Calculated relative path as: " + parentHardDiskPathRelative);
          Log(methodName, "Calculated volume path as: " + parentHardDiskPathVolume);
          Log(methodName, "Calculated absolute path as: " + parentHardDiskPathFull);

          var parentPath = parentHardDiskPathFull;
          var parentPathHelper = parentPath;

          Log(methodName, "Parent returned as: " + parentPath);
          Log(methodName, "Passing through substitution list");

          // The parent path goes through the same ordered pairs. SetParentHardDisk is called only
          // if the result differs, ignoring case.
          foreach (var entry in beforeAfterList) {
            parentPathHelper = parentPathHelper.Replace(entry[0], entry[1]);
          }

          Log(methodName, "New parent = " + parentPathHelper);

          if (!parentPathHelper.Equals(parentPath, StringComparison.OrdinalIgnoreCase)) {
            Log(methodName, "Setting new parent...");
            providerFactory.VhdUtilities.SetParentHardDisk(restoredFile, parentPathHelper);
            Log(methodName, "Parent set successfully");
          }
          else {
            Log(methodName, "No substitutions necessary");
          }
        }

        Log(methodName, "Doing extra before after substitutions for avhdx files' folder paths");

        var newBeforeAfterList = new List<string[]>();

        // Each avhd/avhdx pair also yields a folder pair. For example, D:\VM\Snapshots\a.avhdx →
        // E:\R\Snapshots\b.avhdx gives D:\VM\Snapshots\ → E:\R\Snapshots\. A folder pair is kept
        // only once per before-folder, compared by ordinal equality.
        foreach (var beforeAfterEntry in beforeAfterList) {
          if (beforeAfterEntry[0].EndsWith("avhd", StringComparison.OrdinalIgnoreCase) ||
              beforeAfterEntry[0].EndsWith("avhdx", StringComparison.OrdinalIgnoreCase)) {
            var toAdd = new[] {
              BasicPathOps.AddSlash(Paths.GetDirectoryName(beforeAfterEntry[0])),
              BasicPathOps.AddSlash(
                Paths.GetDirectoryName(beforeAfterEntry[1]))
            };

            if (newBeforeAfterList.FirstOrDefault(newEntry => newEntry[0] == toAdd[0]) == null) {
              newBeforeAfterList.Add(toAdd);
            }
          }
        }

        foreach (var theEntry in newBeforeAfterList) {
          Log(methodName, "NEW Before/After Entry: " + theEntry[0] + ", " + theEntry[1]);
        }

        providerFactory.HyperVConfigParser.RestoreAs(restoreParameters.MainRestorePath, newBeforeAfterList,
          restoreParameters.DisableNicCard, logger);

        foreach (var entry in newBeforeAfterList) {
          vssMetadata = vssMetadata.Replace(entry[0], entry[1]);
        }

// ReSharper disable once MergeIntoPattern
        if (vssMetadata != null && !String.IsNullOrEmpty(vssMetadata)) {
          logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(),
            methodName), "Listing metadata after substitutions");
          Log(methodName, vssMetadata);
          logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(),
            methodName), "Listing metadata after substitutions");
        }
      }
      catch (Exception ex) {
        throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_002", ex);
      }
    }

    /// <summary>
    /// Passes the metadata to the VSS restore provider as two parts split around the "||LANNOTO||"
    /// marker. When the metadata is empty, both parts are empty.
    /// </summary>
    private void DestroyVm() {
      var methodName = MethodBase.GetCurrentMethod().Name;

      Log(methodName, "Destroying Current VM");

      var bcd = "";
      var wmd = "";

      // Non-empty metadata must contain the marker. Otherwise IndexOf returns -1 and Substring
      // throws.
      if (vssMetadata != "") {
        bcd = vssMetadata.Substring(0, vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal));
        wmd = vssMetadata.Substring(vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal) + "||LANNOTO||".Length);
      }

      Log(methodName, "Passing BCD as: ", null);
      Log(methodName, bcd, null);
      Log(methodName, " ", null);
      Log(methodName, "Passing WMD as: ", null);
      Log(methodName, wmd, null);

      Exception destroyError;

      // RestoreVm reports failure through the out parameter. A fixed five-second wait runs before
      // that result is checked, and a failure is raised as _003.
      vssRestoreProvider.RestoreVm(bcd, wmd, out destroyError);

      Thread.Sleep(5000);

      if (destroyError != null) {
        Log(methodName, "Destroy Failure");
        throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_003", destroyError);
      }

      Log(methodName, "Destroy Success");
    }

    /// <summary>
    /// Makes up to five attempts and passes the attempt index to the provider. linkError is not
    /// cleared here between attempts, so success is seen only if the provider sets it back to null.
    /// </summary>
    private void HandleLink() {
      var methodName = MethodBase.GetCurrentMethod().Name;

      Log(methodName, "Handling Link");

      var iHandleLink = 0;
      Exception linkError = null;

      for (; iHandleLink < 5; iHandleLink++) {
        vssRestoreProvider.HandleLink(restoredFileList, iHandleLink, ref linkError);

        if (linkError == null) {
          break;
        }

        Log(methodName, "*** PERMISSIONS RETRY ***");

        // Attempts 0–2 wait 5 s after a failure, and attempts 3–4 wait 60 s. The last failed
        // attempt waits too, so the worst case is 135 s of sleeping before _004 is thrown.
        if (iHandleLink > 2) {
          Thread.Sleep(55000);
        }

        Thread.Sleep(5000);
      }

      if (linkError != null) {
        Log(methodName, "Failure to Handle Links");
        throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_004", linkError);
      }

      Log(methodName, "Handle Link Success");
    }

    /// <summary>
    /// Runs the post-restore sequence: substitutions, then the VM metadata restore, then links,
    /// then ending the restore. Parent-disk problems come back as postRestoreWarning. Failures in
    /// the main sequence come back wrapped as _005.
    /// </summary>
    public void PostRestoreMethods(string newGuid, string pVssMetadata, RestoreParameters pRestoreParameters,
      List<string> pRestoredFileList, SortedList<string, string> substitutions,
      IVssRestoreProvider pVssRestoreProvider, out Exception postRestoreError, out Exception postRestoreWarning) {
      var methodName = MethodBase.GetCurrentMethod().Name;

      // These fields are what PerformSubstitutions, DestroyVm and HandleLink read.
      restoreParameters = pRestoreParameters;
      restoredFileList = pRestoredFileList;
      vssRestoreProvider = pVssRestoreProvider;
      vssMetadata = pVssMetadata;

      var notifyCompletion = false;
      var notifyEnd = false;

      postRestoreError = null;
      postRestoreWarning = null;

      try {
        var metaSubstitutions = new List<string[]>();

        Log(methodName, "Adding Substitutions...");

        // The sorted list is walked in reverse key order. A key that extends another, such as a
        // file path under a substituted folder, therefore comes before the shorter key and is
        // replaced first.
        foreach (var sub in substitutions.Reverse()) {
          Log(methodName, "Adding Substitution: " + sub.Key + ", " + sub.Value);
          metaSubstitutions.Add(new[] {
            sub.Key, sub.Value
          });
        }

        // Makes sure the VM GUID maps to newGuid even when no main config file added that pair.
        if (!substitutions.ContainsKey(job.VirtualMachineSystemId)) {
          metaSubstitutions.Add(new[] {
            job.VirtualMachineSystemId, newGuid
          });
        }

        //OLD VM Name
        metaSubstitutions.Add(new[] {
          "<name type=\"string\">" + pRestoreParameters.OldRestoreVmName + "</name>",
          "<name type=\"string\">" + pRestoreParameters.NewRestoreVmName + "</name>"
        });

        PerformSubstitutions(metaSubstitutions, out postRestoreWarning);

        DestroyVm();

        // Set only after DestroyVm succeeds, so EndRestore runs only once RestoreVm has succeeded.
        // notifyCompletion is set only after links are handled too.
        notifyEnd = true;

        HandleLink();

        notifyCompletion = true;
      }
      catch (Exception ex) {
        throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_005", ex);
      }
      finally {
        try {
          if (!notifyCompletion) {
            Log(methodName, "Restore Failure");
          }

          if (notifyEnd) {
            Log(methodName, "Post Restore");

            // An EndRestore error is thrown as _006 only when everything else succeeded. Otherwise
            // it is only logged, so the exception already in flight is the one that propagates.
            pVssRestoreProvider.EndRestore(ref postRestoreError);

            if (postRestoreError == null) {
              Log(methodName, notifyCompletion ? "Post Restore Success" : "Post Restore Completed");
            }
            else if (notifyCompletion) {
              throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_006", postRestoreError);
            }
            else {
              Log(methodName, "ADDITIONAL EXCEPTION in Post Restore", postRestoreError);
            }
          }
        }
        finally {
          // The inner finally makes Terminate run even when EndRestore fails or _006 is thrown.
          pVssRestoreProvider.Terminate();
        }
      }
    }

    #region 2016 helper methods

    /// <summary>
    /// Maps one 2016 backup file to its restore path and records it in restoreFilesMappings2016,
    /// keyed by the backup path. No GUIDs are rewritten here. A key that is already mapped throws
    /// _012 rather than being overwritten.
    /// </summary>
    public string GetDestFile2016(RestoreParameters restoreParams, SortedList<string, string> restoreFilesMappings2016, string fileOnBackupDrive, string theoreticalDestFile) {
      string destFile;

      var methodName = MethodBase.GetCurrentMethod().Name;

      Log(methodName, "Getting destination file for: " + fileOnBackupDrive);
      Log(methodName, "Theoritical destination file: " + theoreticalDestFile);

      if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive) || SourceFileTypes.IsIsoFile(fileOnBackupDrive) || fileOnBackupDrive.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase)) {
        destFile = BasicPathOps.AddSlash(restoreParams.VhdRestorePath);

        if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive)) {
          // Disks go under "Virtual Hard Disks" and take their name from the theoretical
          // destination. ISOs and .vfd files keep their backup file name.
          destFile += Paths.Combine("Virtual Hard Disks", Paths.GetFileName(theoreticalDestFile));
        }
        else {
          destFile += Paths.GetFileName(fileOnBackupDrive);
        }

        if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive)) {
          destFile = CheckDuplicates(destFile, restoreFilesMappings2016);
        }
      }
      else if (SourceFileTypes.IsHyperV2016VmFile(theoreticalDestFile)) {
        // A 2016 VM file is accepted only if its parent folder is named "snapshots", ignoring
        // case. It is then placed under \Virtual Machines. For example, D:\X\Snapshots\A.vmcx
        // becomes <MainRestorePath>\Virtual Machines\A.vmcx.
        if (!BasicPathOps.RemoveSlash(Paths.GetFileName(Paths.GetDirectoryName(theoreticalDestFile))).Equals("snapshots", StringComparison.InvariantCultureIgnoreCase)) {
          throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_008|^|" + theoreticalDestFile);
        }

        var helper =
          theoreticalDestFile.Substring(theoreticalDestFile.LastIndexOf("\\",
            StringComparison.OrdinalIgnoreCase));

        helper = "\\Virtual Machines" + helper;

        destFile = BasicPathOps.RemoveSlash(restoreParams.MainRestorePath);
        destFile += helper;
      }
      else {
        throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_007|^|" + fileOnBackupDrive);
      }

      if (restoreFilesMappings2016.ContainsKey(fileOnBackupDrive)) {
        Log(methodName, "DestFile already exists in restoreFilesMappings2016: " + fileOnBackupDrive + ", " + destFile);
        throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_012|^|" + fileOnBackupDrive);
      }

      Log(methodName, "Adding DestFile restoreFilesMappings2016: " + fileOnBackupDrive + ", " + destFile);
      restoreFilesMappings2016.Add(fileOnBackupDrive, destFile);

      Log(methodName, "Returning DestFile as: " + destFile);

      return destFile;
    }

    /// <summary>
    /// Creates a new empty virtual disk at filePath and opens it for writing. An existing file
    /// throws _009. Legacy VHDs are created fixed and all other disks dynamic. The disk GUID comes
    /// from diskGuid when it is given, otherwise a new one is made. A malformed diskGuid makes the
    /// Guid constructor throw, and that is logged and rethrown. The returned stream is not disposed
    /// here, so the caller owns it.
    /// </summary>
    public Stream Get2016Stream(string filePath, long diskSize, int blockSize, VhdSectorSize sectorSize, string diskGuid = "") {
      var methodName = MethodBase.GetCurrentMethod().Name;
      
      try {
        if (FileOp.Exists(filePath)) {
          throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_009|^|" + filePath);
        }

        var destFolder = Paths.GetDirectoryName(filePath);

        if (!FolderOp.Exists(destFolder)) {
          FolderOp.Create(destFolder);
        }

        Log(methodName, "Getting vhdType");

        var vhdType = SourceFileTypes.IsHyperVLegacyVHD(filePath) ? VhdType.Fixed : VhdType.Dynamic;

        Log(methodName, "Creating VirtualDiskStream");
        
        var newDiskGuid = String.IsNullOrEmpty(diskGuid) ? Guid.NewGuid() : new Guid(diskGuid);

        VirtualDiskStream.CreateNew(filePath, vhdType, diskSize, true, blockSize, sectorSize, newDiskGuid, logger);

        Log(methodName, "Opening VirtualDiskStream");

        return new VirtualDiskStream(filePath, false, vhdType == VhdType.Dynamic, logger);
      }
      catch (Exception ex) {
        Log(methodName, "Error while getting hyperv 2016 stream", ex);
        throw;
      }
      finally {
        Log(methodName, "VirtualDiskStream Opened");
      }
    }

    public void PostRestoreOperations2016(SortedList<string,string> restoreFilesMappings2016, RestoreParameters restoreParametersUsed, out string name, out string guid) {
      
      var methodName = MethodBase.GetCurrentMethod().Name;

      // The definition file is the first mapping, in key order, whose destination is a .vmcx under
      // \Virtual Machines\. When none matches, FirstOrDefault returns the default pair with a null
      // Value, and _010 is thrown.
      var definitionFile = restoreFilesMappings2016.FirstOrDefault(rf => rf.Value.EndsWith(".vmcx", StringComparison.OrdinalIgnoreCase) && rf.Value.IndexOf("\\Virtual Machines\\",StringComparison.OrdinalIgnoreCase) > -1);

      if (definitionFile.Equals(default(KeyValuePair<string,string>)) && String.IsNullOrEmpty(definitionFile.Value)) {
        Log(methodName, "Definition File Not Found");
        throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_010");
      }

      Log(methodName, "Definition File: " + definitionFile.Value);

      // Only disk and ISO entries are passed to the import, as source-to-restored-path pairs.
      var diskMappings = restoreFilesMappings2016.Where(file => SourceFileTypes.IsFileHyperVDisk(file.Key) || SourceFileTypes.IsIsoFile(file.Key)).ToDictionary(k => k.Key, v => v.Value);

      using (logger.TraceRegion(this, MethodInfo.GetCurrentMethod(), "Restored Disks 2016")) {
        foreach (var disk in diskMappings) {
          Log(methodName, String.Format("Virtual Disk Source Path: {0}", disk.Key));
          Log(methodName, String.Format("Virtual Disk Restore Path: {0}", disk.Value));
        }
      }

      // Verification is skipped only when the marker file exists in the override folder's parent.
      var skipVerification = FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.SkipValidatePlannedVirtualSystem));
      
      Log(methodName, "Importing VM");

      // The imported VM's name and GUID come back from the provider through the out parameters.
      var importProvider = providerFactory.GetHyperVRestoreImportProvider(logger);
      importProvider.ImportVirtualSystemDefinition(definitionFile.Value, String.Empty, restoreParametersUsed.MainRestorePath, restoreParametersUsed.NewRestoreVmName, diskMappings, restoreParametersUsed.DisableNicCard, skipVerification, out name, out guid);

      Log(methodName, "Finished Importing VM");
    }

    #endregion
  }
}
