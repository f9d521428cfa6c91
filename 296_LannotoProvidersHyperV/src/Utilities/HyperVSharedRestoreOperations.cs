/*
 * Works out where each file read from a Hyper-V backup should be restored and then finishes the
 * restore. For older layouts, GetDestFile builds each destination path and records a before/after
 * entry in a caller-owned sorted list, giving snapshot configuration files new GUID-based names.
 * PostRestoreMethods then turns that list into ordered pairs and rewrites configuration files, VSS
 * metadata and differencing-disk parent paths through them. It hands the metadata to the VSS
 * restore provider, retries link handling and ends the session. For 2016-or-later layouts,
 * GetDestFile2016 collects a source-to-destination map and PostRestoreOperations2016 imports the
 * VM definition from it. PostRestoreMethods sets the shared fields that the private helpers read,
 * and snapshotGuidSubstitutions builds up across GetDestFile calls on one instance.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BasicPathOps = Lannoto.Base.IO.Paths.BasicPathOps;

namespace Lannoto.Providers.HyperV.Utilities
{
    /// <summary>
    /// One instance serves one source VM, because the identifier given to the constructor is
    /// matched against every configuration file name that GetDestFile sees.
    /// </summary>
    public class HyperVSharedRestoreOperations : IHyperVSharedRestoreOperations
    {
        #region PRIVATE VARIABLES

        /// <summary>
        /// Compared case-insensitively with configuration file names (extension stripped) to tell
        /// the VM's own configuration from snapshot configurations, and replaced by the new GUID in
        /// destination paths and substitution pairs.
        /// </summary>
        private readonly string virtualMachineSystemId;

        private readonly IHyperVRestoreConfigParser hyperVRestoreConfigParser;

        private readonly IVhdUtilities vhdUtilities;

        private readonly IProfileFolderProvider profileFolderProvider;

        private readonly ILogProvider logger;

        /// <summary>
        /// This field and the three below it are only assigned in PostRestoreMethods;
        /// PerformSubstitutions, DestroyVm and HandleLink read them, so those helpers must run
        /// after that assignment.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;

        /// <summary>
        /// Holds two sections joined by a marker string; PerformSubstitutions rewrites it with
        /// every before/after pair before DestroyVm splits it.
        /// </summary>
        private string vssMetadata;

        private RestoreParameters restoreParameters;

        private List<string> restoredFileList;

        /// <summary>
        /// Filled only by GetDestFile when it generates random snapshot GUIDs (useVmGuid false);
        /// later calls for differencing disks apply these old-to-new pairs to the disk file names.
        /// </summary>
        private Dictionary<string, string> snapshotGuidSubstitutions;
        #endregion

        /// <summary>
        /// The substitutions map is created empty here and never cleared, so it lives as long as
        /// the instance.
        /// </summary>
        public HyperVSharedRestoreOperations(string sourceVirtualMachineSystemId, IHyperVRestoreConfigParser hyperVRestoreConfigParser, IVhdUtilities vhdUtilities, IProfileFolderProvider profileFolderProvider, ILogProvider logger)
        {
            this.virtualMachineSystemId = sourceVirtualMachineSystemId;
            this.hyperVRestoreConfigParser = hyperVRestoreConfigParser;
            this.vhdUtilities = vhdUtilities;
            this.profileFolderProvider = profileFolderProvider;
            // Falling back to a blank provider lets every Log and region call below run without
            // null checks.
            this.logger = logger ?? new BlankLogProvider();
            snapshotGuidSubstitutions = new Dictionary<string, string>();
        }

        #region PRIVATE METHODS

        /// <summary>
        /// Every trace line is labelled with the runtime type name and the calling method name, so
        /// a derived type shows up under its own name.
        /// </summary>
        private void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
                logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), message);
            else
                logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), message, ex);
        }

        /// <summary>
        /// Compares the destination file name against already defined destination file name for duplicates
        /// A new name is returned if there is a duplicate
        /// </summary>
        /// <param name="destFile">Destination file name</param>
        /// <param name="substitutions">The list of substitutions</param>
        /// <returns>Destination file with suffix if it is a duplicate</returns>
        protected string CheckDuplicates(string destFile, SortedList<string, string> substitutions)
        {
            // The loop compares against the values of the list (destinations already handed out),
            // ignoring case. Each retry builds its suffix from the original name, not the previous
            // attempt. Example: if "E:\R\disk.vhdx" and "E:\R\disk (1).vhdx" are both taken, the
            // loop tries " (1)" and then returns "E:\R\disk (2).vhdx".
            string methodName = MethodBase.GetCurrentMethod().Name;
            string newDestFile = destFile;

            Log(methodName, "Checking duplicates for: " + destFile);

            int counter = 1;
            while (substitutions.Any(kvp => kvp.Value.Equals(newDestFile, StringComparison.OrdinalIgnoreCase)))
            {
                newDestFile = $"{destFile.Substring(0, destFile.LastIndexOf('.'))} ({counter}){destFile.Substring(destFile.LastIndexOf('.'))}";

                Log(methodName, $"Found duplicate! Now trying with: {newDestFile}");

                counter++;
            }

            return newDestFile;
        }

        /// <summary>
        /// Same as the full overload with useVmGuid false, so snapshot configuration files get
        /// random GUID names.
        /// </summary>
        public string GetDestFile(RestoreParameters restoreParams, SortedList<string, string> substitutions, string fileOnBackupDrive, string theoreticalDestFile, string newGuid, string defaultGuid)
        {
            return GetDestFile(restoreParams, substitutions, fileOnBackupDrive, theoreticalDestFile, newGuid, defaultGuid, false);
        }

        /// <summary>
        /// Picks a destination by file kind, then updates the caller's substitutions list so
        /// PostRestoreMethods can later rewrite references. Configuration files add GUID and folder
        /// substitutions, and other files add a direct path-to-path entry. Keys are only added when
        /// absent, so repeated calls keep the first mapping.
        /// </summary>
        public string GetDestFile(RestoreParameters restoreParams, SortedList<string, string> substitutions, string fileOnBackupDrive, string theoreticalDestFile, string newGuid, string defaultGuid, bool useVmGuid)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Getting destination file for: " + fileOnBackupDrive);

            string destFile;

            // Disks, ISO images and .vfd floppies all go straight into VhdRestorePath under their
            // backup file name; only Hyper-V disks are checked against names already given out.
            if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive) || SourceFileTypes.IsIsoFile(fileOnBackupDrive)
                || fileOnBackupDrive.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase))
            {
                destFile = BasicPathOps.AddSlash(restoreParams.VhdRestorePath);
                destFile += Paths.GetFileName(fileOnBackupDrive);
                
                if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive))
                {
                    destFile = CheckDuplicates(destFile, substitutions);
                }
            }
            else if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1
                || theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) > -1)
            {
                string destinationNewFile;

                // Nested means "Snapshots" comes after "Virtual Machines" in the path. In that
                // case the tail starts at the last "\Snapshots\", e.g. "C:\VMs\Virtual
                // Machines\abc\Snapshots\s1.xml" becomes "\Snapshots\s1.xml". Without nesting,
                // "C:\VMs\Virtual Machines\abc.xml" keeps "\Virtual Machines\abc.xml".
                bool areVmsSnapshotsNestedInMvm = false;
                if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1
                   && theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) > -1
                   && theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) > theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase))
                {
                    areVmsSnapshotsNestedInMvm = true;
                }

                if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1 && !areVmsSnapshotsNestedInMvm)
                {
                    destinationNewFile = theoreticalDestFile.Substring(theoreticalDestFile.LastIndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    destinationNewFile = theoreticalDestFile.Substring(theoreticalDestFile.LastIndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase));
                }

                destFile = BasicPathOps.RemoveSlash(restoreParams.MainRestorePath);
                destFile += destinationNewFile;
            }
            else
            {
                // The error text carries the offending path after the "|^|" separator, as the
                // other coded errors in this class do.
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_001|^|" + fileOnBackupDrive);
            }

            // Configuration files are named by a GUID, so the file name without its extension is
            // the key that gets renamed.
            if (SourceFileTypes.IsConfigFile(theoreticalDestFile))
            {
                string sourceFileKey = Paths.GetFileName(fileOnBackupDrive);
                sourceFileKey = sourceFileKey.Substring(0, sourceFileKey.LastIndexOf('.'));

                // A name that differs from the source VM's identifier is treated as a snapshot
                // configuration and gets a fresh key.
                if (!sourceFileKey.Equals(virtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                {
                    string newGuidKey;
                    
                    // With useVmGuid the key is deterministic: the first unused
                    // "<defaultGuid>_<n>" counting from 0. If "G_0" is already taken, "G_1" is
                    // chosen.
                    if (useVmGuid)
                    {
                        for (int counter = 0; ; ++counter)
                        {
                            newGuidKey = defaultGuid + "_" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            if (!substitutions.ContainsKey(newGuidKey))
                            {
                                //reserve the key since we have not inserted it yet using sourceFileKey for substitutes
                                substitutions.Add(newGuidKey, "");

                                break;
                            }
                        }
                    }
                    else
                    {
                        // Format "D" yields the hyphenated 36-character GUID form.
                        newGuidKey = Guid.NewGuid().ToString("D");
                    }

                    // The backup snapshot's configuration takes the new VM GUID in its path, and
                    // its substitution is stored under defaultGuid rather than under its own file
                    // key.
                    if (sourceFileKey.Equals(virtualMachineSystemId + "-BackupSnapshot", StringComparison.OrdinalIgnoreCase))
                    {
                        destFile = destFile.Replace(virtualMachineSystemId, newGuid);

                        if (!substitutions.ContainsKey(defaultGuid))
                        {
                            Log(methodName, "Adding BackupSnapshot substitution: " + sourceFileKey + ", " + newGuidKey);
                            substitutions.Add(defaultGuid, newGuidKey);
                        }
                    }
                    else
                    {
                        // String.Replace is case-sensitive, so only occurrences that match the
                        // key's exact casing are changed.
                        destFile = destFile.Replace(sourceFileKey, newGuidKey);

                        if (!substitutions.ContainsKey(sourceFileKey))
                        {
                            Log(methodName, "Adding GUID substitution: " + sourceFileKey + ", " + newGuidKey);
                            substitutions.Add(sourceFileKey, newGuidKey);
                            
                            // Only random GUIDs are remembered for renaming differencing disks;
                            // deterministic keys are left out of that map.
                            if (!useVmGuid)
                            {
                                snapshotGuidSubstitutions.Add(sourceFileKey, newGuidKey);
                            }
                        }
                    }
                }
                else
                {
                    //Make sure destFile is replaced with the right key input, whether it be uppercase or lowercase,
                    string vmSysId = virtualMachineSystemId;
                    // Replace is case-sensitive, so when the path holds the identifier only in
                    // lower case, the lower-case form is used as the search text.
                    if (!destFile.Contains(virtualMachineSystemId))
                    {
                        if (destFile.Contains(virtualMachineSystemId.ToLower())) 
                        {
                            vmSysId = virtualMachineSystemId.ToLower();
                        }
                    }
                    destFile = destFile.Replace(vmSysId, newGuid);

                    // This entry is why PostRestoreMethods only adds its own VM-identifier pair
                    // when GetDestFile has not already done so.
                    if (!substitutions.ContainsKey(virtualMachineSystemId))
                    {
                        Log(methodName, "Adding MAIN GUID substitution: " + sourceFileKey + ", " + newGuid);
                        substitutions.Add(virtualMachineSystemId, newGuid);
                    }
                }

                // Maps the source folder to the destination folder, both ending in a separator,
                // e.g. "C:\VMs\Virtual Machines\" to "E:\R\Virtual Machines\", so references to
                // the folder itself are rewritten too.
                if (!substitutions.ContainsKey(BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile))))
                {
                    Log(methodName, "Adding folder name substitution: " + BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile)) + ", " + BasicPathOps.AddSlash(Paths.GetDirectoryName(destFile)));
                    substitutions.Add(BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile)), BasicPathOps.AddSlash(Paths.GetDirectoryName(destFile)));
                }
            }
            else
            {
                // These files are named after their snapshot's GUID, so an exact, case-sensitive
                // match of the name stem against substitution keys gives the new name. Keys are
                // unique, so at most one entry applies.
                if (fileOnBackupDrive.EndsWith(".vsv", StringComparison.OrdinalIgnoreCase) || fileOnBackupDrive.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) || SourceFileTypes.IsIsoFile(fileOnBackupDrive))
                {
                    string snapshotGuid = Paths.GetFileName(fileOnBackupDrive);
                    snapshotGuid = snapshotGuid.Substring(0, snapshotGuid.LastIndexOf('.'));

                    foreach (var entry in substitutions.Where(kvp => kvp.Key == snapshotGuid))
                    {
                        destFile = destFile.Replace(entry.Key, entry.Value);
                        break;
                    }
                }
                else if (SourceFileTypes.IsHyperVDifferencingDisk(fileOnBackupDrive))
                {
                    // A differencing disk may embed any of the snapshot GUIDs renamed so far.
                    // After each replacement the name is checked again for collisions with
                    // destinations already given out.
                    foreach (var entry in snapshotGuidSubstitutions)
                    {
                        destFile = destFile.Replace(entry.Key, entry.Value);

                        //Update destFile again if duplicate is found
                        destFile = CheckDuplicates(destFile, substitutions);
                    }
                }

                //destination file name is not a config file. Don't add GUID to key value pair
                if (!substitutions.ContainsKey(theoreticalDestFile))
                {
                    Log(methodName, "Adding DestFile substitution: " + theoreticalDestFile + ", " + destFile);
                    substitutions.Add(theoreticalDestFile, destFile);
                }
            }

            Log(methodName, "Returning DestFile as: " + destFile);

            return destFile;
        }

        /// <summary>
        /// Runs in a fixed order. It first prepares the snapshot data root and, for sandbox
        /// restores, resets the powered-on time. Then it applies the pairs to configuration files
        /// and metadata and fixes disk parent paths. A second pass covers the folders that hold
        /// avhd/avhdx files. A failed parent check only sets setParentError, which keeps just the
        /// last failure. Any thrown exception is wrapped as code 002.
        /// </summary>
        private void PerformSubstitutions(List<string[]> beforeAfterList, bool performDiskHeadersSubstitutions, out Exception setParentError)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            setParentError = null;

            Log(methodName, "Performing substitutions...");

            try
            {
                hyperVRestoreConfigParser.GetSnapshotDataRoot(restoreParameters.MainRestorePath, logger);

                if (restoreParameters.SandboxRestore)
                {
                    Log(methodName, "Replacing Last Powered On Time");

                    //Need to reset the Last Powered On Time so that HyperV thinks it hasn't been powered on yet
                    hyperVRestoreConfigParser.ReplacePoweredOnTime(restoreParameters.MainRestorePath, logger);
                }

                foreach (var entry in beforeAfterList)
                {
                    Log(methodName, "Before/After Entry: " + entry[0] + ", " + entry[1]);
                }


                hyperVRestoreConfigParser.RestoreAs(restoreParameters.MainRestorePath, beforeAfterList, restoreParameters.DisableNicCard, logger);

                //update metadata with substitutions
                if (!string.IsNullOrEmpty(vssMetadata))
                {
                    logger.StartRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Listing metadata before substitutions");
                    Log(methodName, vssMetadata);
                    logger.EndRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Listing metadata before substitutions");
                }

                // Pairs are applied in list order, so a pair placed earlier (the caller puts
                // longer, more specific keys first) wins over a later pair that shares a prefix.
                foreach (var entry in beforeAfterList)
                {
                    vssMetadata = vssMetadata.Replace(entry[0], entry[1]);
                }

                //update newly renamed disks with their correct parent path
                if (performDiskHeadersSubstitutions)
                {
                    Log(methodName, "Checking if any (A)VHD(X) parent disks need to be updated...");

                    // Only restored files that are Hyper-V disks are examined. A disk whose parent
                    // cannot be read is treated as having none, and the loop moves on.
                    foreach (string file in restoredFileList.Where(SourceFileTypes.IsFileHyperVDisk))
                    {
                        Log(methodName, $"Checking: {file}");

                        bool diskHasParent;
                        string parentRelativePath = "";
                        string parentVolumePath = "";
                        string parentAbsolutePath = "";
                        try
                        {
                            logger.StartRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), $"Getting parent paths for: {file}");
                            vhdUtilities.GetParentPaths(file, out diskHasParent, out parentRelativePath, out parentVolumePath,
                                out parentAbsolutePath, logger);
                            logger.EndRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), $"Completed getting parent paths for: {file}");
                        }
                        catch (Exception ex)
                        {
                            diskHasParent = false;
                            Log(methodName, $"CANNOT CHECK WHETHER DISK HAS PARENT", ex);
                            setParentError = new Exception("ALTERR_SHAREDRESTOREOPERATIONS_999", ex);
                        }
                        
                        if (!diskHasParent)
                        {
                            Log(methodName, "Disk has no parent");
                            continue;
                        }

                        Log(methodName, "Calculated relative path as: " + parentRelativePath);
                        Log(methodName, "Calculated volume path as: " + parentVolumePath);
                        Log(methodName, "Calculated absolute path as: " + parentAbsolutePath);

                        // Only the absolute parent path is rewritten; the relative and volume
                        // forms are just logged.
                        string originalParentPath = parentAbsolutePath;
                        string newParentPath = originalParentPath;

                        Log(methodName, "Parent returned as: " + originalParentPath);

                        Log(methodName, "Passing through substitution list");
                        // Example: a parent of "C:\VMs\Snapshots\a.avhdx" matching the pair
                        // ("C:\VMs\Snapshots\a.avhdx", "E:\R\a.avhdx") becomes "E:\R\a.avhdx", and
                        // the header is updated because the two paths differ.
                        foreach (var kvp in beforeAfterList)
                        {
                            newParentPath = newParentPath.Replace(kvp[0], kvp[1]);
                        }

                        Log(methodName, "New parent = " + newParentPath);

                        // The comparison ignores case, so a change in letter case alone does not
                        // trigger a header write.
                        if (!newParentPath.Equals(originalParentPath, StringComparison.OrdinalIgnoreCase))
                        {
                            Log(methodName, "Setting new parent...");
                            vhdUtilities.SetParentHardDisk(file, newParentPath);
                            Log(methodName, "Parent set successfully");
                        }
                        else
                        {
                            Log(methodName, "No substitutions necessary");
                        }
                    }
                }
                else
                    Log(methodName, "Skipping update of (A)VHD(X) parent disks");

                Log(methodName, "Doing extra before after substitutions for avhdx files' folder paths");
                List<string[]> extraBeforeAfterList = new List<string[]>();

                // For each pair whose source ends in avhd or avhdx, adds a pair mapping the source
                // folder to the destination folder. For example, ("C:\VMs\Snap\a.avhdx",
                // "E:\R\b.avhdx") gives ("C:\VMs\Snap\", "E:\R\").
                foreach (string[] beforeAfterSubstitution in beforeAfterList)
                {
                    if (beforeAfterSubstitution[0].EndsWith("avhd", StringComparison.OrdinalIgnoreCase) ||
                        beforeAfterSubstitution[0].EndsWith("avhdx", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] toAdd = new string[]
                        {
                            BasicPathOps.AddSlash(Paths.GetDirectoryName(beforeAfterSubstitution[0])),
                            BasicPathOps.AddSlash(Paths.GetDirectoryName(beforeAfterSubstitution[1]))
                        };

                        //Make sure there are no duplicates
                        if (extraBeforeAfterList.FirstOrDefault(newEntry => newEntry[0] == toAdd[0]) == null)
                        {
                            extraBeforeAfterList.Add(toAdd);
                        }
                    }
                }

                foreach (var entry in extraBeforeAfterList)
                {
                    Log(methodName, "NEW Before/After Entry: " + entry[0] + ", " + entry[1]);
                }

                // This second pass uses only the folder pairs, after the file-level pairs have
                // already been applied.
                hyperVRestoreConfigParser.RestoreAs(restoreParameters.MainRestorePath, extraBeforeAfterList, restoreParameters.DisableNicCard, logger);

                //update metadata with substitutions again
                foreach (var entry in extraBeforeAfterList)
                {
                    vssMetadata = vssMetadata.Replace(entry[0], entry[1]);
                }

                //update metadata with substitutions
                if (!string.IsNullOrEmpty(vssMetadata))
                {
                    logger.StartRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Listing metadata after substitutions");
                    Log(methodName, vssMetadata);
                    logger.EndRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Listing metadata after substitutions");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_002", ex);
            }
        }

        /// <summary>
        /// Hands the rewritten metadata to the VSS provider's RestoreVm. When the metadata is
        /// empty, both sections are passed as empty strings. A provider error is rethrown as code
        /// 003.
        /// </summary>
        private void DestroyVm()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Destroying Current VM");

            string bcd = "";
            string wmd = "";

            if (vssMetadata != "")
            {
                // The metadata holds two sections split by the "||LANNOTO||" marker; the part
                // before goes out as BCD and the part after as WMD. A non-empty string without the
                // marker makes IndexOf return -1 and Substring throw.
                bcd = vssMetadata.Substring(0, vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal));
                wmd = vssMetadata.Substring(vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal) + "||LANNOTO||".Length);
            }

            Log(methodName, "Passing BCD as: ");
            Log(methodName, bcd);
            Log(methodName, " ");
            Log(methodName, "Passing WMD as: ");
            Log(methodName, wmd);

            Exception vssPostRestoreError;
            vssRestoreProvider.RestoreVm(bcd, wmd, out vssPostRestoreError);
            // The fixed five-second pause happens after every RestoreVm call, before its error is
            // checked.
            System.Threading.Thread.Sleep(5000);

            if (vssPostRestoreError != null)
            {
                Log(methodName, "Destroy Failure");
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_003", vssPostRestoreError);
            }
            else
            {
                Log(methodName, "Destroy Success");
            }
        }

        /// <summary>
        /// Makes up to five attempts and passes the attempt number to the provider. After a failed
        /// attempt 0, 1 or 2 it waits 5 seconds; after attempt 3 or 4 it waits 60 seconds (55 + 5).
        /// Even the last failure is followed by a wait, so the worst case spends 135 seconds
        /// sleeping before code 004 is thrown with the last error.
        /// </summary>
        private void HandleLink()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Handling Link");

            Exception vssPostRestoreError = null;
            
            for (int retryCounter = 0; retryCounter < 5; retryCounter++)
            {
                vssRestoreProvider.HandleLink(restoredFileList, retryCounter, out vssPostRestoreError);

                if (vssPostRestoreError == null)
                {
                    break;
                }
                else
                {
                    Log(methodName, "*** PERMISSIONS RETRY ***");

                    if (retryCounter > 2)
                        System.Threading.Thread.Sleep(55000);

                    System.Threading.Thread.Sleep(5000);
                }
            }

            if (vssPostRestoreError != null)
            {
                Log(methodName, "Failure to Handle Links");
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_004", vssPostRestoreError);
            }
            else
            {
                Log(methodName, "Handle Link Success");
            }
        }
        #endregion

        
        /// <summary>
        /// Same as the full overload with disk parent updates turned on.
        /// </summary>
        public void PostRestoreMethods(string newGuid, string pVssMetadata, RestoreParameters pRestoreParameters, List<string> pRestoredFileList, SortedList<string, string> substitutions, IVssRestoreProvider pVssRestoreProvider, out Exception postRestoreError, out Exception postRestoreWarning)
        {
            PostRestoreMethods(newGuid, pVssMetadata, pRestoreParameters, pRestoredFileList, substitutions, pVssRestoreProvider, true, out postRestoreError, out postRestoreWarning);
        }
        
        /// <summary>
        /// Drives the post-restore stage. It stores the shared fields, builds ordered pairs, runs
        /// the substitutions, RestoreVm and link handling, and always terminates the provider.
        /// postRestoreWarning carries a disk-parent failure that did not stop the restore.
        /// postRestoreError carries the EndRestore result.
        /// </summary>
        public void PostRestoreMethods(string newGuid, string pVssMetadata, RestoreParameters pRestoreParameters, List<string> pRestoredFileList, SortedList<string, string> substitutions, IVssRestoreProvider pVssRestoreProvider, bool performDiskHeadersSubstitutions, out Exception postRestoreError, out Exception postRestoreWarning)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            restoreParameters = pRestoreParameters;
            restoredFileList = pRestoredFileList;
            vssRestoreProvider = pVssRestoreProvider;
            vssMetadata = pVssMetadata;

            bool
                fSuccess = false,
                fDestroyed = false;

            postRestoreError = null;
            postRestoreWarning = null;

            try
            {
                List<string[]> beforeAfterSubstitutions = new List<string[]>();

                Log(methodName, "Adding Substitutions...");
                // The sorted list is read in reverse (descending) key order. A folder key such as
                // "C:\VMs\Virtual Machines\" sorts before "C:\VMs\Virtual Machines\abc.xml", so
                // reversed, the full file path is replaced before its folder prefix can alter it.
                foreach (var entry in substitutions.Reverse())
                {
                    Log(methodName, "Adding Substitution: " + entry.Key + ", " + entry.Value);

                    beforeAfterSubstitutions.Add(new string[] { entry.Key, entry.Value });
                }

                //Guard against when substitutions come at the end of the list
                if (!substitutions.ContainsKey(virtualMachineSystemId))
                {
                    // Ensures the VM's own identifier is renamed even when no configuration file
                    // for it went through GetDestFile.
                    beforeAfterSubstitutions.Add(new string[] { virtualMachineSystemId, newGuid });
                }

                // Rewrites the VM's display name element from the old name to the new one; it is
                // added last, so it runs after all path and GUID pairs.
                beforeAfterSubstitutions.Add(new string[] { "<name type=\"string\">" + pRestoreParameters.OldRestoreVmName + "</name>", "<name type=\"string\">" + pRestoreParameters.NewRestoreVmName + "</name>" });

                PerformSubstitutions(beforeAfterSubstitutions, performDiskHeadersSubstitutions, out postRestoreWarning);

                // fDestroyed is set only after RestoreVm succeeds, so EndRestore is called only
                // when that step completed.
                DestroyVm();
                fDestroyed = true;

                HandleLink();
                fSuccess = true;
            }
            catch (Exception ex)
            {
                // Any failure is wrapped as code 005; the finally block below still runs before it
                // propagates.
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_005", ex);
            }
            finally
            {
                // If EndRestore fails after a full success, its error is thrown as 006. After an
                // earlier failure it is only logged, so the original exception is not replaced.
                // The inner finally calls Terminate in every case, including when 006 is thrown.
                try
                {
                    if (fSuccess == false)
                    {
                        Log(methodName, "Restore Failure");
                    }

                    if (fDestroyed == true)
                    {
                        Log(methodName, "Post Restore");

                        pVssRestoreProvider.EndRestore(out postRestoreError);

                        if (postRestoreError != null)
                        {
                            if (fSuccess == true)
                            {
                                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_006", postRestoreError);
                            }
                            else
                            {
                                Log(methodName, "ADDITIONAL EXCEPTION in Post Restore", postRestoreError);
                            }
                        }
                        else
                        {
                            Log(methodName, fSuccess ? "Post Restore Success" : "Post Restore Completed");
                        }
                    }
                }
                finally
                {
                    //Free the VSS Required Services
                    pVssRestoreProvider.Terminate();
                }
            }
        }
        
        /// <summary>
        /// Builds the destination for a 2016-or-later file and records it in the mapping keyed by
        /// backup path. Disks go under "Virtual Hard Disks" in VhdRestorePath, keeping the name
        /// from the theoretical path. ISO and floppy files keep their backup file name directly in
        /// VhdRestorePath.
        /// </summary>
        public string GetDestFile2016(RestoreParameters restoreParams, SortedList<string, string> restoreFilesMappings2016, string fileOnBackupDrive, string theoreticalDestFile)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Getting destination file for: " + fileOnBackupDrive);

            Log(methodName, "Theoritical destination file: " + theoreticalDestFile);

            string destFile;

            if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive) || SourceFileTypes.IsIsoFile(fileOnBackupDrive) || fileOnBackupDrive.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase))
            {
                destFile = BasicPathOps.AddSlash(restoreParams.VhdRestorePath);

                if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive))
                {
                    destFile += Paths.Combine("Virtual Hard Disks", Paths.GetFileName(theoreticalDestFile));
                }
                else
                {
                    destFile += Paths.GetFileName(fileOnBackupDrive);
                }

                if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive))
                {
                    // Only Hyper-V disks are checked for name collisions, against destinations
                    // already in the mapping.
                    destFile = CheckDuplicates(destFile, restoreFilesMappings2016);
                }
            }
            else if (SourceFileTypes.IsHyperV2016OrLaterVmFile(theoreticalDestFile))
            {
                // VM files must sit directly in a folder named "snapshots" (any case), otherwise
                // code 008 is thrown. Example: "C:\VMs\Snapshots\X.vmcx" becomes
                // "<MainRestorePath>\Virtual Machines\X.vmcx".
                if (!BasicPathOps.RemoveSlash(Paths.GetFileName(Paths.GetDirectoryName(theoreticalDestFile))).Equals("snapshots", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_008|^|" + theoreticalDestFile);
                }

                string destinationNewFile = theoreticalDestFile.Substring(theoreticalDestFile.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase));

                destinationNewFile = "\\Virtual Machines" + destinationNewFile;

                destFile = BasicPathOps.RemoveSlash(restoreParams.MainRestorePath);
                destFile += destinationNewFile;
            }
            else
            {
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_007|^|" + fileOnBackupDrive);
            }

            // Each backup file may be mapped once; a second call with the same source path throws
            // code 012 instead of overwriting.
            if (restoreFilesMappings2016.ContainsKey(fileOnBackupDrive))
            {
                Log(methodName, "DestFile already exists in restoreFilesMappings2016: " + fileOnBackupDrive + ", " + destFile);
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_012|^|" + fileOnBackupDrive);
            }
            else
            {
                Log(methodName, "Adding DestFile restoreFilesMappings2016: " + fileOnBackupDrive + ", " + destFile);
                restoreFilesMappings2016.Add(fileOnBackupDrive, destFile);
            }

            Log(methodName, "Returning DestFile as: " + destFile);

            return destFile;
        }

        /// <summary>
        /// Imports the restored VM using the mapping that GetDestFile2016 built, and returns the
        /// imported VM's name and GUID through the out parameters.
        /// </summary>
        public void PostRestoreOperations2016(IHyperVRestoreImport hyperVRestoreImportProvider, SortedList<string, string> restoreFilesMappings2016, RestoreParameters restoreParametersUsed, out string name, out string guid)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            // Uses the first mapping whose destination is a .vmcx file inside a "Virtual Machines"
            // folder; if none exists, the default pair is returned and code 010 is thrown.
            KeyValuePair<string, string> definitionFile = restoreFilesMappings2016.FirstOrDefault(rf => rf.Value.EndsWith(".vmcx", StringComparison.OrdinalIgnoreCase) && rf.Value.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1);

            if (definitionFile.Equals(default(KeyValuePair<string, string>)) && string.IsNullOrEmpty(definitionFile.Value))
            {
                Log(methodName, "Definition File Not Found");
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_010");
            }

            Log(methodName, "Definition File: " + definitionFile.Value);

            // Only disks, ISO images and floppy files go into the map given to the import, keyed
            // by their backup path.
            Dictionary<string, string> restoreMapping = restoreFilesMappings2016.Where(file => SourceFileTypes.IsFileHyperVDisk(file.Key) || SourceFileTypes.IsIsoFile(file.Key) || SourceFileTypes.IsVirtualFloppyFile(file.Key)).ToDictionary(k => k.Key, v => v.Value);

            // When no destination ends in .vmgs, this is the default pair and its Value is null.
            KeyValuePair<string, string> runtimeStateFile = restoreFilesMappings2016.FirstOrDefault(rf => rf.Value.EndsWith(".vmgs", StringComparison.OrdinalIgnoreCase));

            using (logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Restored Disks 2016"))
            {
                foreach (var disk in restoreMapping)
                {
                    Log(methodName, "Virtual Disk Source Path: " + disk.Key);
                    Log(methodName, "Virtual Disk Restore Path: " + disk.Value);
                }
            }

            // Validation of the planned system is skipped only when a marker file exists in the
            // profile's override folder parent.
            bool skipValidatePlannedVirtualSystem = FileOp.Exists(Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.SkipValidatePlannedVirtualSystem));

            Log(methodName, "Importing VM");
            hyperVRestoreImportProvider.ImportVirtualSystemDefinition(
                definitionFile.Value, runtimeStateFile.Value, string.Empty, restoreParametersUsed.MainRestorePath,
                restoreParametersUsed.NewRestoreVmName, restoreMapping, restoreParametersUsed.DisableNicCard, 
                skipValidatePlannedVirtualSystem, out name, out guid);
            Log(methodName, "Finished Importing VM");
        }
    }
}
