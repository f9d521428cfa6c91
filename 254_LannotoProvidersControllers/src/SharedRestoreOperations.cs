/*
 * Rebuilds a Hyper-V virtual machine from backed-up files. GetDestFile is called once per file: it
 * works out where the file goes and adds path and GUID substitutions to a sorted list that the
 * caller owns, while snapshot GUID mappings taken from config files build up in this instance
 * across calls. After the copy, PostRestoreMethods applies the collected substitutions to the
 * restored configuration and the VSS metadata, repoints differencing-disk parents, then has the
 * VSS restore provider replace the current VM, handle links, end the restore and terminate. The
 * private helpers read fields that only PostRestoreMethods sets, so it must run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Controllers
{
    /// <summary>
    /// One instance serves one restore of one job; snapshotGuidSubstitutions lives for the whole
    /// instance and is never cleared, so reusing an instance carries mappings into later restores.
    /// </summary>
    public class SharedRestoreOperations
    {
        #region Fields

        private readonly Job job;
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logger;

        /// <summary>
        /// This field and the three below it stay null until PostRestoreMethods stores its
        /// arguments in them; DestroyVm, HandleLink and PerformSubstitutions rely on that.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;
        /// <summary>
        /// Holds BCD data, then the "||LANNOTO||" separator, then WMI data; PerformSubstitutions
        /// rewrites it in place before DestroyVm splits it.
        /// </summary>
        private string vssMetadata;
        private RestoreParameters restoreParameters;
        private List<string> restoredFileList;
        /// <summary>
        /// Maps a snapshot GUID taken from a config file name to its fresh uppercase replacement.
        /// Only the config-file branch of GetDestFile fills it and only the differencing-disk
        /// branch reads it, so config files must be processed first.
        /// </summary>
        private Dictionary<string, string> snapshotGuidSubstitutions;

        #endregion

        #region Constructors

        public SharedRestoreOperations(
            Job job, 
            IProviderFactory providerFactory, ILogProvider logger)
        {

            this.job = job;
            this.providerFactory = providerFactory;
            // A null logger is replaced, so every later logging call can skip null checks.
            this.logger = logger ?? new BlankLogProvider();
            snapshotGuidSubstitutions = new Dictionary<string, string>();
        }

        #endregion


        /// <summary>
        /// Each trace line is labelled with the runtime type name and the calling method's name;
        /// the exception overload is used only when one is given.
        /// </summary>
        private void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            }
            else
            {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            }
        }

        /// <summary>
        /// Returns destFile unchanged unless some substitution value already equals it, ignoring
        /// case. Only values are compared, not keys, and the name must contain a dot.
        /// </summary>
        private string CheckDuplicates(string destFile, SortedList<string, string> substitutions)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            var prelimDestFile = destFile;
            Log(methodName, "Checking duplicates for: " + destFile);

            int counter = 1;
            // The whole list is scanned again for every candidate name, so the loop ends at the
            // first number that no value uses.
            while (substitutions.Any(kvp => kvp.Value.Equals(prelimDestFile, StringComparison.OrdinalIgnoreCase)))
            {
                // Each candidate is built from the original destFile, not the previous candidate.
                // If "E:\VHD\disk.vhdx" is taken, "E:\VHD\disk (1).vhdx" is tried next, then
                // "E:\VHD\disk (2).vhdx", and so on.
                prelimDestFile = destFile.Substring(0, destFile.LastIndexOf('.')) + " (" + counter + ")" + destFile.Substring(destFile.LastIndexOf('.'));
                Log(methodName, "Found duplicate! Now trying with: " + prelimDestFile);
                counter++;
            }
            return prelimDestFile;
        }

        #region Shared Restore Methods

        /// <summary>
        /// Works out the restore destination of a backed up file and records the path and GUID substitutions it needs.
        /// </summary>
        public string GetDestFile(RestoreParameters restoreParams, 
                                SortedList<string, string> substitutions,
                                string fileOnBackupDrive, string theoreticalDestFile, 
                                string newGuid, string defaultGuid)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Getting destination file for: " + fileOnBackupDrive);

            var destFile = string.Empty;

            #region Find Destination file accord to rules in parameters

            // Hyper-V disks, ISO images and .vfd files all land flat in VhdRestorePath under their
            // bare file name, with their source folders dropped. Only Hyper-V disks go through
            // CheckDuplicates, so two ISOs with the same name resolve to the same path.
            if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive) || SourceFileTypes.IsIsoFile(fileOnBackupDrive)
                || fileOnBackupDrive.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase))
            {

                #region Setting VHD Path Priority 

                destFile = Paths.BasicPathOps.AddSlash(restoreParams.VhdRestorePath);

                destFile += Paths.GetFileName(fileOnBackupDrive);

                if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive))
                    destFile = CheckDuplicates(destFile, substitutions);

                #endregion

            }
            else if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1 
                || theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) > -1)
            {
                #region Normal Files

                // Any other file must sit under a "\Virtual Machines\" or "\Snapshots\" folder.
                // The tail starting at that marker is appended to MainRestorePath. For example,
                // "C:\HV\Virtual Machines\ABC.xml" becomes the RemoveSlash form of MainRestorePath
                // followed by "\Virtual Machines\ABC.xml".
                string safeDirectory;
                var strangeCaseHandled = false;

                // This is true only when both markers are present and the first "\Snapshots\"
                // comes after the first "\Virtual Machines\". In that case the Snapshots tail is
                // used, so "...\Virtual Machines\X\Snapshots\Y.vsv" keeps "\Snapshots\Y.vsv".
                if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1 
                    && theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) > -1
                    && theoreticalDestFile.IndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase) > theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase))
                {
                    //This is a need to cover for a case where Snapshots are before Virtual Machines, in which case Virtual Machines came first and melts the Snapshots path.
                    strangeCaseHandled = true;
                }

                // LastIndexOf keeps the innermost tail when a marker appears more than once in the
                // path.
                if (theoreticalDestFile.IndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase) > -1 && !strangeCaseHandled)
                    safeDirectory = theoreticalDestFile.Substring(theoreticalDestFile.LastIndexOf("\\Virtual Machines\\", StringComparison.OrdinalIgnoreCase)); //theoretical dest folder
                else
                    safeDirectory = theoreticalDestFile.Substring(theoreticalDestFile.LastIndexOf("\\Snapshots\\", StringComparison.OrdinalIgnoreCase)); //This is a need to cover for a case where Snapshots are before Virtual Machines, in which case Virtual Machines came first and melts the Snapshots path.

                destFile = Paths.BasicPathOps.RemoveSlash(restoreParams.MainRestorePath);
                destFile += safeDirectory;

                #endregion
            } 
            else
            {
                // The message carries the error code and the offending backup path, joined by
                // "|^|".
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_001|^|" + fileOnBackupDrive);
            }

            #endregion

            #region Do some Substitutions

            // The check runs on the theoretical destination, not the backup path. A config file's
            // name without its extension is treated as a GUID and picks one of three renaming
            // cases below.
            if (SourceFileTypes.IsConfigFile(theoreticalDestFile))
            {
                #region Handle the GUID dance

                var fileGuid = Paths.GetFileName(fileOnBackupDrive);
                // Cuts at the last dot, so "ABC.xml" yields "ABC".
                fileGuid = fileGuid.Substring(0, fileGuid.LastIndexOf('.'));

                string substituteGuid;
                // Case one (else branch): the name equals the VM's system id and is mapped to the
                // caller's newGuid. Case two: the name is "<id>-BackupSnapshot". Case three: any
                // other name is treated as a snapshot GUID.
                if (!fileGuid.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                {
                    // A new GUID is made on every call, but it is recorded only when its key is
                    // not already present.
                    substituteGuid = Guid.NewGuid().ToString();
                    substituteGuid = substituteGuid.ToUpperInvariant();

                    if (fileGuid.Equals(job.VirtualMachineSystemId + "-BackupSnapshot", StringComparison.OrdinalIgnoreCase))
                    {
                        // The path gets newGuid in place of the VM id, yet the defaultGuid key is
                        // mapped to the fresh GUID, not to newGuid.
                        destFile = destFile.Replace(job.VirtualMachineSystemId, newGuid);
                        if (!substitutions.ContainsKey(defaultGuid))
                        {
                            Log(methodName, "Adding BackupSnapshot substitution: " + fileGuid + ", " + substituteGuid);
                            substitutions.Add(defaultGuid, substituteGuid);
                        }
                    }
                    else
                    {
                        destFile = destFile.Replace(fileGuid, substituteGuid);
                        if (!substitutions.ContainsKey(fileGuid))
                        {
                            Log(methodName, "Adding GUID substitution: " + fileGuid + ", " + substituteGuid);
                            substitutions.Add(fileGuid, substituteGuid);
                            // Recording the GUID here as well lets later differencing-disk paths
                            // that contain this snapshot GUID be renamed to match the config file.
                            snapshotGuidSubstitutions.Add(fileGuid, substituteGuid);
                        }
                    }
                }
                else
                {
                    var toBeReplaced = job.VirtualMachineSystemId;
                    // string.Replace is case-sensitive. If the path holds the id only in
                    // lowercase, that form is replaced instead: with id "AB-12", "...\ab-12.xml"
                    // still becomes "...\<newGuid>.xml".
                    if (!destFile.Contains(job.VirtualMachineSystemId) && destFile.Contains(job.VirtualMachineSystemId.ToLower()))
                    {
                        toBeReplaced = job.VirtualMachineSystemId.ToLower();
                    }
                    destFile = destFile.Replace(toBeReplaced, newGuid);
                    // The key is always the id as stored on the job, whichever case was replaced
                    // in the path.
                    if (!substitutions.ContainsKey(job.VirtualMachineSystemId))
                    {
                        Log(methodName, "Adding MAIN GUID substitution: " + fileGuid + ", " + newGuid);
                        substitutions.Add(job.VirtualMachineSystemId, newGuid);
                    }
                }                

                #endregion

                // Adding folder change substitution
                if (!substitutions.ContainsKey(Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile))))
                {
                    Log(methodName, 
                        "Adding folder name substitution: " + Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile)) + ", "
                                    + Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(destFile)));
                    // Maps the config file's original folder to its new folder, both ending in a
                    // slash. For example, "C:\HV\Virtual Machines\" maps to "E:\R\Virtual
                    // Machines\". This lets references to that folder inside restored files be
                    // rewritten.
                    substitutions.Add(Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(theoreticalDestFile)), Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(destFile)));
                }
            }
            else
            {
                #region Handle the GUID dance

                // For .vsv, .bin and ISO files, the extensionless name is looked up as an exact,
                // case-sensitive key. The path is renamed only if a config file with that GUID was
                // processed earlier.
                if (fileOnBackupDrive.EndsWith(".vsv", StringComparison.OrdinalIgnoreCase) ||
                    fileOnBackupDrive.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) || 
                    SourceFileTypes.IsIsoFile(fileOnBackupDrive))
                {
                    var snapshotGuid = Paths.GetFileName(fileOnBackupDrive);
                    snapshotGuid = snapshotGuid.Substring(0, snapshotGuid.LastIndexOf('.'));

                    // SortedList keys are unique, so at most one entry matches; the break just
                    // stops after it.
                    foreach (var kvp in substitutions.Where(kvp => kvp.Key == snapshotGuid))
                    {
                        destFile = destFile.Replace(kvp.Key, kvp.Value);
                        break;
                    }
                }
                else if (SourceFileTypes.IsHyperVDifferencingDisk(fileOnBackupDrive))
                {
                    // Every recorded snapshot GUID is replaced in turn, and the duplicate check
                    // runs again after each replacement. With an empty dictionary the path is left
                    // as computed above.
                    foreach (var snapshotGuidSubstitution in snapshotGuidSubstitutions)
                    {
                        destFile = destFile.Replace(snapshotGuidSubstitution.Key, snapshotGuidSubstitution.Value);
                        destFile = CheckDuplicates(destFile, substitutions);
                    }
                }
                #endregion

                // The first mapping for a theoretical path wins. These values are also what
                // CheckDuplicates compares new disk names against.
                if (!substitutions.ContainsKey(theoreticalDestFile))
                {
                    Log(methodName, "Adding DestFile substitution: " + theoreticalDestFile + ", " + destFile);
                    substitutions.Add(theoreticalDestFile, destFile);
                }
            }

            #endregion

            Log(methodName, "Returning DestFile as: " + destFile);

            return destFile;
        }

        /// <summary>
        /// Stores its arguments in fields for the helpers, then runs the substitutions, DestroyVm
        /// and HandleLink in that order. postRestoreWarning returns a disk-parent check failure.
        /// postRestoreError returns an EndRestore error that was logged rather than thrown.
        /// </summary>
        public void PostRestoreMethods(string newGuid,
            string pVssMetadata,
            RestoreParameters pRestoreParameters,
            List<string> pRestoredFileList,
            SortedList<string, string> substitutions, 
            IVssRestoreProvider pVssRestoreProvider, 
            out Exception postRestoreError, out Exception postRestoreWarning)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            restoreParameters = pRestoreParameters;
            restoredFileList = pRestoredFileList;
            vssRestoreProvider = pVssRestoreProvider;
            vssMetadata = pVssMetadata;

            var success = false;
            var passedDestroy = false;
            postRestoreError = null;
            postRestoreWarning = null;

            try
            {
                #region Perform Substitutions

                var beforeAfterList = new List<string[]>();
                Log(methodName, "Adding Substitutions...");

                // Reverse yields keys in descending sort order, so a longer key follows any
                // shorter key it starts with and is applied first. "C:\VM\Snapshots\" is replaced
                // before "C:\VM\" can consume its prefix.
                foreach (var substitution in substitutions.Reverse())
                {
                    Log(methodName, "Adding Substitution: " + substitution.Key + ", " + substitution.Value);
                    beforeAfterList.Add(new[] { substitution.Key, substitution.Value });
                }

                #region Add Individual Substitutions

                // Added only if GetDestFile never recorded the main VM id, so the id is always
                // renamed.
                if (!substitutions.ContainsKey(job.VirtualMachineSystemId))
                    beforeAfterList.Add(new[] {job.VirtualMachineSystemId, newGuid});

                #region new name replacement
                // Renames the VM only where the configuration holds exactly this element text
                // around the old name.
                beforeAfterList.Add(new[]
                {
                        "<name type=\"string\">" + pRestoreParameters.OldRestoreVmName + "</name>",
                        "<name type=\"string\">" + pRestoreParameters.NewRestoreVmName + "</name>"
                });
                #endregion
                PerformSubstitutions(beforeAfterList, out postRestoreWarning);

                #endregion

                #endregion

                // passedDestroy is set only after RestoreVm reports no error, so EndRestore is
                // never called for a VM that was not replaced.
                DestroyVm();

                passedDestroy = true;

                HandleLink();

                success = true;
            }
            catch (Exception ex)
            {
                // Any failure in the steps above, including those already wrapped by the helpers,
                // surfaces with this code and the original as its inner exception. An exception
                // thrown in the finally block replaces it.
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_005", ex);
            }
            finally
            {
                try
                {
                    if (!success)
                        Log(methodName, "Restore Failure");

                    if (passedDestroy)
                    {

                        Log(methodName, "Post Restore");
                        // When the whole restore succeeded, an EndRestore error is raised as 006.
                        // After an earlier failure it is only logged, so the 005 exception is not
                        // replaced.
                        pVssRestoreProvider.EndRestore(out postRestoreError);
                        if (postRestoreError != null)
                        {
                            if (success)
                            {
                                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_006", postRestoreError);
                            }

                            Log(methodName, "ADDITIONAL EXCEPTION in Post Restore", postRestoreError);
                        }
                        else
                        {
                            Log(methodName, success ? "Post Restore Success" : "Post Restore Completed");
                        }
                    }
                }
                finally
                {
                    // Terminate runs on every path, even when EndRestore throws or the 006
                    // exception is raised.
                    pVssRestoreProvider.Terminate();
                }
            }
        }

        /// <summary>
        /// Applies the pairs to the restored configuration under MainRestorePath and to the VSS
        /// metadata, repoints disk parents, then makes a folder-level pass. A failed parent lookup
        /// does not stop the loop. Only the last such failure comes back through setParentError;
        /// any other failure is wrapped as 002.
        /// </summary>
        private void PerformSubstitutions(List<string[]> beforeAfterList, out Exception setParentError)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            setParentError = null;
            Log(methodName, "Performing substitutions...");
            try
            {
                providerFactory.HyperVConfigParser.GetSnapshotDataRoot(restoreParameters.MainRestorePath, logger);

                // Sandbox restores also have the last powered-on time replaced before the renaming
                // pass.
                if (restoreParameters.SandboxRestore)
                {
                    Log(methodName, "Replacing Last Powered On Time");
                    providerFactory.HyperVConfigParser.ReplacePoweredOnTime(restoreParameters.MainRestorePath, logger);
                }

                foreach (var substitution in beforeAfterList)
                {
                    Log(methodName, "Before/After Entry: " + substitution[0] + ", " + substitution[1]);
                }

                providerFactory.HyperVConfigParser.RestoreAs(restoreParameters.MainRestorePath, beforeAfterList, restoreParameters.DisableNicCard, logger);

                if (!string.IsNullOrEmpty(vssMetadata))
                {
                    logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Listing metadata before substitutions");
                    Log(methodName, vssMetadata);
                    logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Listing metadata before substitutions");
                }

                // Pairs are applied in list order, so text produced by an earlier pair can be
                // matched again by a later one.
                foreach (var substitution in beforeAfterList)
                {
                    vssMetadata = vssMetadata.Replace(substitution[0], substitution[1]);
                }

                #region Hard Disk Checks
                
                IHostEnvironmentProvider environmentProvider;
                var hasParent = false;
                environmentProvider = providerFactory.GetHyperVLocalHostEnvironmentProvider();

                Log(methodName, "Checking if any (A)VHD(X) parent disks need to be updated...");

                // Only restored files that count as Hyper-V disks are checked; each one's absolute
                // parent path is what gets rewritten.
                foreach (var vhdFile in restoredFileList.Where(SourceFileTypes.IsFileHyperVDisk))
                {
                    Log(methodName, "Checking: " + vhdFile);

                    string relativePath = "";
                    string volumePath = "";
                    string absolutePath = "";

                    try
                    {
                        logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(), methodName),
                            "Getting parent paths for: " + vhdFile);
                        providerFactory.VhdUtilities.GetParentPaths(vhdFile, out hasParent, out relativePath,
                            out volumePath, out absolutePath, logger);
                        logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(), methodName),
                            "Completed getting parent paths for: " + vhdFile);
                    }
                    catch (Exception ex)
                    {
                        // The disk is treated as parentless and the loop moves on. A later failure
                        // overwrites the error recorded here.
                        hasParent = false;
                        Log(methodName, "CANNOT CHECK WHETHER DISK HAS PARENT", ex);
                        setParentError = new Exception("ALTERR_SHAREDRESTOREOPERATIONS_999", ex);
                    }

                    if (!hasParent)
                        Log(methodName, "Disk has no parent");
                    else
                    {
                        Log(methodName, "Calculated relative path as: " + relativePath);
                        Log(methodName, "Calculated volume path as: " + volumePath);
                        Log(methodName, "Calculated absolute path as: " + absolutePath);

                        var oldParentPath = absolutePath;
                        var newParentPath = oldParentPath;

                        Log(methodName, "Parent returned as: " + oldParentPath);
                        Log(methodName, "Passing through substitution list");

                        // The parent path goes through the same pairs in the same order as the
                        // configuration. SetParentHardDisk is called only if the result differs
                        // when case is ignored.
                        foreach (var substitution in beforeAfterList)
                        {
                            newParentPath = newParentPath.Replace(substitution[0], substitution[1]);
                        }

                        Log(methodName, "New parent = " + newParentPath);

                        if (!newParentPath.Equals(oldParentPath, StringComparison.OrdinalIgnoreCase))
                        {
                            Log(methodName, "Setting new parent...");
                            environmentProvider.SetParentHardDisk(vhdFile, newParentPath);
                            Log(methodName, "Parent set successfully");
                        }
                        else
                        {
                            Log(methodName, "No substitutions necessary");
                        }
                    }
                }
                #endregion

                #region Fallback Snapshot directory path substitution

                Log(methodName, "Doing extra before after substitutions for avhdx files' folder paths");

                var newBeforeAfterList = new List<string[]>();

                foreach (var beforeAfter in beforeAfterList)
                {
                    // For every pair whose old value ends in avhd or avhdx, with no dot required,
                    // a pair mapping its folder to the new folder is built. The first pair for a
                    // given old folder wins, so "C:\S\a.avhdx" to "E:\S\a.avhdx" adds "C:\S\" to
                    // "E:\S\".
                    if (beforeAfter[0].EndsWith("avhd", StringComparison.OrdinalIgnoreCase)
                        || beforeAfter[0].EndsWith("avhdx", StringComparison.OrdinalIgnoreCase))
                    {
                        var toAdd = new[]
                        {
                            Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(beforeAfter[0])),
                            Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(beforeAfter[1]))
                        };
                        if (newBeforeAfterList.FirstOrDefault(newEntry => newEntry[0] == toAdd[0]) == null)
                        {
                            newBeforeAfterList.Add(toAdd);
                        }
                    }
                }

                foreach (var beforeAfter in newBeforeAfterList)
                {
                    Log(methodName, "NEW Before/After Entry: " + beforeAfter[0] + ", " + beforeAfter[1]);
                }

                // A second RestoreAs call applies only these folder pairs, and the metadata gets
                // the same treatment.
                providerFactory.HyperVConfigParser.RestoreAs(restoreParameters.MainRestorePath, newBeforeAfterList, restoreParameters.DisableNicCard, logger);

                foreach (var substitution in newBeforeAfterList)
                {
                    vssMetadata = vssMetadata.Replace(substitution[0], substitution[1]);
                }

                if (!string.IsNullOrEmpty(vssMetadata))
                {
                    logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Listing metadata after substitutions");
                    Log(methodName, vssMetadata);
                    logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Listing metadata after substitutions");
                }

                #endregion

            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_002", ex);
            }
        }

        /// <summary>
        /// Splits the metadata at the separator into its BCD and WMI parts and hands both to
        /// RestoreVm. Empty metadata sends two empty strings; non-empty metadata must contain the
        /// separator.
        /// </summary>
        private void DestroyVm()
        {
            #region Destroy Current VM

            // Destroy the current VM!
            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Destroying Current VM");

            var bcdString = "";
            var wmiString = "";
            if (vssMetadata != "")
            {
                bcdString = vssMetadata.Substring(0, vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal));
                // Metadata is BCD data, then the "||LANNOTO||" separator, then WMI data.
                wmiString = vssMetadata.Substring(vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal) +
                                                  "||LANNOTO||".Length);
            }

            Log(methodName, "Passing BCD as: ");
            Log(methodName, bcdString);
            Log(methodName, " ");
            Log(methodName, "Passing WMD as: ");
            Log(methodName, wmiString);
            Exception destroyVmError;
            vssRestoreProvider.RestoreVm(bcdString, wmiString, out destroyVmError);

            // The five-second pause runs before the error check, so it happens on failure too.
            Thread.Sleep(5000);

            if (destroyVmError != null)
            {
                Log(methodName, "Destroy Failure");
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_003", destroyVmError);
            }

            Log(methodName, "Destroy Success");

            #endregion
        }

        /// <summary>
        /// Tries up to five times, passing the attempt index 0 to 4. Attempts 0, 1 and 2 wait 5 s
        /// after failing; attempts 3 and 4 wait 55 + 5 = 60 s. If every attempt fails that adds up
        /// to 135 s before code 004 is thrown, including the wait after the last attempt.
        /// </summary>
        private void HandleLink()
        {
            #region Handle the Link!

            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Handling Link");

            const int maxnumretries = 5;
            Exception handleLinkError = null;

            for (var i = 0; i < maxnumretries; i++)
            {
                vssRestoreProvider.HandleLink(restoredFileList, i, out handleLinkError);
                if (handleLinkError == null) break;
                Log(methodName, "*** PERMISSIONS RETRY ***");

                // i > 2 holds only for the fourth and fifth attempts, so only those get the long
                // 55-second extra wait.
                if (i > 2) Thread.Sleep(55000);

                Thread.Sleep(5000);
            }

            // handleLinkError holds only the last attempt's result, so an earlier success leaves
            // it null and nothing is thrown.
            if (handleLinkError != null)
            {
                Log(methodName, "Failure to Handle Links");
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_004", handleLinkError);
            }

            Log(methodName, "Handle Link Success");

            #endregion
        }

        #endregion
    }
}
