/*
 * Handles virtual machine disk files during a restore. GetAndCheckDestDiskRestore builds a
 * destination path for one backed-up disk, records the backup-to-destination pair in a sorted list
 * owned by the caller, and either rejects or deletes a file already at that path.
 * PostDiskRestoreMethods turns such a list into ordered before/after string pairs and stores the
 * restored file list and an empty vssMetadata in fields. It then runs
 * PerformDiskRestoreSubstitutions, which re-points the parent of each restored Hyper-V disk and
 * rewrites folder paths inside vssMetadata.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Backups.FlatSourceFiles;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.ExternalCommands;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Hyperv;
using Lannoto.Contracts.Interfaces.Hyperv.Settings;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.ControllersV5;
using Lannoto.Resources.Strings;
using ListVer = Lannoto.Contracts.Data.Kits.FileLists.ListVersion;

namespace Lannoto.Providers.ControllersV7
{
    /// <summary>
    /// Keeps its own references to the job, factory and logger next to those given to the base
    /// class, because the methods below use them directly.
    /// </summary>
    public class SharedDiskRestoreOperations : SharedRestoreOperations
    {
        private readonly ILogProvider logger;
        private readonly IProviderFactory providerFactory;
        private readonly Job job;
        /// <summary>
        /// Set to empty by PostDiskRestoreMethods; PerformDiskRestoreSubstitutions rewrites
        /// avhd/avhdx folder paths in it and logs it only when it is non-empty.
        /// </summary>
        string vssMetadata;
        /// <summary>
        /// Must be set by PostDiskRestoreMethods before PerformDiskRestoreSubstitutions runs,
        /// because that method enumerates it.
        /// </summary>
        List<string> restoredFileList;

        public SharedDiskRestoreOperations(Job job, IProviderFactory providerFactory, ILogProvider logger)
            : base(job, providerFactory, logger)
        {
            // Falls back to a BlankLogProvider so the logger field is never null and Log can call
            // it without checks.
            this.logger = logger ?? new BlankLogProvider();
            this.providerFactory = providerFactory;
            this.job = job;
        }

        /// <summary>
        /// Only VM disk files are accepted. The destination is the restore folder passed through
        /// AddSlash plus the backup file's name; Hyper-V disks then go through CheckDuplicates, and
        /// the resulting path is what gets recorded and checked.
        /// </summary>
        public string GetAndCheckDestDiskRestore(string restorePath, SortedList<string, string> diskPathsSubstitutionList, string fileOnBackupDrive, bool isOverwrite)
        {
            var logName = MethodBase.GetCurrentMethod().Name;
            Log(logName, String.Format("Getting destination file for: {0}", fileOnBackupDrive));
            string DestFile;

            if (SourceFileTypes.IsFileVmDisk(fileOnBackupDrive))
            {
                DestFile = Paths.BasicPathOps.AddSlash(restorePath);
                DestFile += Paths.GetFileName(fileOnBackupDrive);
                //If it is a hyper-v disk and another disk with the same name exists there, change the name of the dest file.
                if (SourceFileTypes.IsFileHyperVDisk(fileOnBackupDrive))
                {
                    DestFile = CheckDuplicates(DestFile, diskPathsSubstitutionList);
                }
            }
            else
            {
                Log(logName, String.Format("File {0} is not a virtual machine disk type.", fileOnBackupDrive));
                // The error text is a code and the file path joined by "|^|".
                throw new Exception("ALTERR_SHAREDDISKRESTOREOPERATIONS_001|^|" + fileOnBackupDrive);
            }

            //The SortedList class throws an exception if we add two elements with the same Key. 
            if (diskPathsSubstitutionList.ContainsKey(fileOnBackupDrive))
            {
                Log(logName, String.Format("DestFile already exists in diskPathsSubstitutionList: {0},  {1}", fileOnBackupDrive, DestFile));
                // Each backup file may be mapped only once, so a second request for the same
                // source fails here rather than inside SortedList.Add.
                throw new Exception("ALTERR_SHAREDDISKRESTOREOPERATIONS_003|^|" + fileOnBackupDrive);
            }
            else
            {
                Log(logName, String.Format("Adding DestFile diskPathsSubstitutionList: {0},  {1}", fileOnBackupDrive, DestFile));
                // The pair is added before the existence check below, so if that check throws, the
                // entry stays in the caller's list.
                diskPathsSubstitutionList.Add(fileOnBackupDrive, DestFile);
            }

            // An existing file is an error when overwrite is off; when overwrite is on it is
            // deleted first.
            if (FileOp.Exists(DestFile) && !isOverwrite)
            {
                Log(logName, String.Format("File {0} already exists and parameter Overwrite is set to {1} ", DestFile, isOverwrite));
                throw new Exception("ALTERR_SHAREDDISKRESTOREOPERATIONS_002|^|" + DestFile);
            }
            else if (FileOp.Exists(DestFile))
            {
                FileOp.SafeDelete(DestFile, true);
            }

            Log(logName, "Returning DestFile as: " + DestFile);
            return DestFile;
        }

        /// <summary>
        /// Tags each trace with the runtime type name and the calling method name, and passes the
        /// exception only when one is given.
        /// </summary>
        void Log(string methodName, string message, Exception ex = null)
        {
            if (ex != null)
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            else
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message);
        }

        /// <summary>
        /// Any failure is wrapped in code _005 and logged as a restore failure. The parent-lookup
        /// warning is returned through the out parameter, not thrown.
        /// </summary>
        public void PostDiskRestoreMethods(string newGuid, List<string> pRestoredFileList, SortedList<string, string> substitutions, out Exception postDiskRestoreWarning)
        {
            var logName = MethodBase.GetCurrentMethod().Name;
            this.restoredFileList = pRestoredFileList;
            this.vssMetadata = string.Empty;
            bool success = false;
            postDiskRestoreWarning = null;
            try
            {
                List<String[]> substitutionsList = new List<string[]>();
                Log(logName, "Adding Substitutions...");
                // Reverse yields the pairs in descending key order. A key that is a prefix of
                // another sorts before it, so the longer key is applied first and the shorter one
                // cannot partly rewrite it.
                foreach (var kvp in substitutions.Reverse())
                {
                    Log(logName, "Adding Substitution: " + kvp.Key + ", " + kvp.Value);
                    substitutionsList.Add(new String[] { kvp.Key, kvp.Value });
                }

                // The VM id to new GUID pair is added last, and only when the caller's list does
                // not already map that id.
                if (!substitutions.ContainsKey(job.VirtualMachineSystemId))
                {
                    substitutionsList.Add(new String[] { job.VirtualMachineSystemId, newGuid });
                }

                PerformDiskRestoreSubstitutions(substitutionsList, out postDiskRestoreWarning);

                success = true;

                return;
            }
            catch (Exception pEx)
            {
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_005", pEx);
            }
            finally
            {
                if (!success)
                    Log(logName, "Restore Failure");
            }
        }


        /// <summary>
        /// Errors from reading parent paths become the out warning. Any other failure, including
        /// one from SetParentHardDisk, is wrapped in code _002.
        /// </summary>
        void PerformDiskRestoreSubstitutions(List<String[]> beforeAfterList, out Exception setParentError)
        {
            var logName = MethodBase.GetCurrentMethod().Name;
            setParentError = null;
            Log(logName, "Performing substitutions...");
            try
            {

                Log(logName, "Checking if any (A)VHD(X) parent disks need to be updated...");
                // Only restored Hyper-V disks are checked for a parent.
                foreach (string referencedDisk in (restoredFileList.Where(SourceFileTypes.IsFileHyperVDisk)))
                {
                    Log(logName, "Checking: " + referencedDisk);
                    string relativePath = "";
                    string volumePath = "";
                    string absolutePath = "";
                    bool hasParent = false;

                    try
                    {
                        logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(), logName), "Getting parent paths for: " + referencedDisk);
                        providerFactory.VhdUtilities.GetParentPaths(referencedDisk, ref hasParent, ref relativePath, ref volumePath, ref absolutePath, logger);
                        logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(), logName), "Completed getting parent paths for: " + referencedDisk);
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup counts as "no parent" and the loop moves on. If several
                        // disks fail, only the last error is kept.
                        hasParent = false;
                        Log(logName, "CANNOT CHECK WHETHER DISK HAS PARENT", ex);
                        setParentError = new Exception("ALTERR_SHAREDRESTOREOPERATIONS_999", ex);
                    }

                    if (!hasParent)
                    {
                        Log(logName, "Disk has no parent");
                    }
                    else
                    {
                        Log(logName, "Calculated relative path as: " + relativePath);
                        Log(logName, "Calculated volume path as: " + volumePath);
                        Log(logName, "Calculated absolute path as: " + absolutePath);

                        string oldParent = absolutePath;
                        string newParent = oldParent;

                        Log(logName, "Parent returned as: " + oldParent);
                        Log(logName, "Passing through substitution list");

                        // Each pair is applied with case-sensitive Replace to the output of the
                        // previous one. For example, the pair ("E:\B\base.vhdx", "D:\R\base.vhdx")
                        // turns parent "E:\B\base.vhdx" into "D:\R\base.vhdx".
                        foreach (var substitution in beforeAfterList)
                        {
                            newParent = newParent.Replace(substitution[0], substitution[1]);
                        }

                        Log(logName, "New parent = " + newParent);
                        // The parent is rewritten only when the result differs other than by
                        // letter case.
                        if (!newParent.Equals(oldParent, StringComparison.OrdinalIgnoreCase))
                        {
                            Log(logName, "Setting new parent...");
                            providerFactory.VhdUtilities.SetParentHardDisk(referencedDisk, newParent);
                            Log(logName, "Parent set successfully");
                        }
                        else
                        {
                            Log(logName, "No substitutions necessary");
                        }
                    }
                }

                // Work out any before-after strings on the folder paths
                Log(logName, "Doing extra before after substitutions for avhdx files' folder paths");
                // Holds folder-level pairs derived from avhd/avhdx file pairs; they are applied
                // only to vssMetadata, not to disk parents.
                List<string[]> beforeAfterAvhdxPaths = new List<string[]>();

                // Take all before/after avhd/avhdx items and also add them as the folder paths
                foreach (string[] beforeAfter in beforeAfterList)
                {
                    // Checking both suffixes covers .avhd and .avhdx file paths.
                    if (beforeAfter[0].EndsWith("avhd", StringComparison.OrdinalIgnoreCase) || beforeAfter[0].EndsWith("avhdx", StringComparison.OrdinalIgnoreCase))
                    {
                        // The pair is built from the directories of both paths, each passed
                        // through AddSlash. Only the first pair for a given source folder (exact,
                        // case-sensitive match) is kept, so later pairs with another destination
                        // for that folder are dropped.
                        string[] toAdd = new string[] { Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(beforeAfter[0])), Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(beforeAfter[1])) };
                        // Check an existing item isn't already there
                        if (beforeAfterAvhdxPaths.FirstOrDefault(newEntry => newEntry[0] == toAdd[0]) == null)
                            beforeAfterAvhdxPaths.Add(toAdd);
                    }
                }

                foreach (string[] beforeAfter in beforeAfterAvhdxPaths)
                {
                    Log(logName, "NEW Before/After Entry: " + beforeAfter[0] + ", " + beforeAfter[1]);
                }

                foreach (string[] pathSubstitutionEntry in beforeAfterAvhdxPaths)
                {
                    // The folder pairs are applied in the order they were collected.
                    vssMetadata = vssMetadata.Replace(pathSubstitutionEntry[0], pathSubstitutionEntry[1]);
                }

                if (!String.IsNullOrEmpty(vssMetadata))
                {
                    logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(), logName), "Listing metadata after substitutions");
                    Log(logName, vssMetadata);
                    logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(), logName), "Listing metadata after substitutions");
                }

            }
            catch (Exception ex)
            {
                // This wrapped error reaches PostDiskRestoreMethods, which wraps it again in code
                // _005.
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_002", ex);
            }
        }
    }
}
