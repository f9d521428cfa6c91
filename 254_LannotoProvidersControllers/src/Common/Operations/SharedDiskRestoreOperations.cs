using Lannoto.Base.IO;
using static Lannoto.Base.IO.Paths;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HyperV.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using static Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;

namespace Lannoto.Providers.Controllers.Common.Operations
{
    /// <summary>
    /// Restore-time helper for one job's machine. It maps each backed-up disk file to its restore
    /// destination and afterwards re-points differencing disks at their restored parents.
    /// </summary>
    public class SharedDiskRestoreOperations : HyperVSharedRestoreOperations
    {
        private readonly ILogProvider logger;
        private readonly IProviderFactory providerFactory;
        private readonly Vmb.SharedContracts.Data.Jobs.Job job;
        private string vssMetadata;
        private List<string> restoredFileList;

        public SharedDiskRestoreOperations(Vmb.SharedContracts.Data.Jobs.Job job,
            IProviderFactory providerFactory, ILogProvider logger)
            : base(job.VirtualMachineSystemId, providerFactory.HyperVConfigParser, providerFactory.VhdUtilities,
                  providerFactory.ProfileFolderProvider, logger)
        {
            // A null logger is replaced with a no-op provider, so the Log calls below never need a
            // null check.
            this.logger = logger ?? new BlankLogProvider();
            this.providerFactory = providerFactory;
            this.job = job;
        }

        /// <summary>
        /// Updates the restore destination file properties on the given disk and adds it to the restore path substitution list
        /// </summary>
        /// <param name="restorePath">Restore Sources</param>
        /// <param name="diskPathsSubstitutionList"></param>
        /// <param name="fileOnBackupDrive">Full file name in this restore operation</param>
        /// <param name="isOverwrite"></param>
        /// <returns>Path to where this file should be restored on disk</returns>
        public string GetAndCheckDestDiskRestore(string restorePath, SortedList<string, string> diskPathsSubstitutionList,
            string fileOnBackupDrive, bool isOverwrite)
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod().Name;
            Log(method, "Getting destination file for: " + fileOnBackupDrive);
            string destFile;
            // Only virtual machine disk files get a destination. Any other file type is rejected
            // with ALTERR_SHAREDDISKRESTOREOPERATIONS_001 before anything is recorded in the
            // substitution list.
            if (IsFileVmDisk(fileOnBackupDrive))
            {
                // The destination is the restore folder plus the bare file name, so the source
                // directory structure is dropped. For example, restoring D:\bk\a\x.vhdx into E:\vm
                // gives E:\vm\x.vhdx.
                destFile = BasicPathOps.AddSlash(restorePath);
                destFile += Paths.GetFileName(fileOnBackupDrive);
                if (IsFileHyperVDisk(fileOnBackupDrive))
                {
                    // Only Hyper-V disk types go through duplicate resolution, which may hand back
                    // a different destination name.
                    destFile = CheckDuplicates(destFile, diskPathsSubstitutionList);
                }
            }
            else
            {
                Log(method, "File " + fileOnBackupDrive + " is not a virtual machine disk type.");
                // can't restore the file.
                throw new Exception("ALTERR_SHAREDDISKRESTOREOPERATIONS_001|^|" + fileOnBackupDrive);
            }

            // Avoiding the problem where we have 2275e500-e9ab-40a2-953d-e03469629288.avhdx on the source drive first
            // Second file in backup: 2275e500-e9ab-40a2-953d-e03469629288_9A16044C-CE03-4DDF-8896-F990A6EB97CB.avhdx
            // When we go to retrieve the second volume, there is a path mapping probably already registered for 2275e500-e9ab-40a2-953d-e03469629288.avhdx
            // This would lead to the second file being overridden by the contents of the first file since they both have the same path mapped to them.
            // Hence checking if it's already in the dictionary in this case and throwing an exception if it is.
            // We should only have one entry in diskPathsSubstitutionList that maps to each file!!
            if (diskPathsSubstitutionList.ContainsKey(fileOnBackupDrive))
            {
                // The key is the backup-side file name. Calling this twice for the same file
                // therefore always throws, even when the destination would be identical.
                Log(method, "DestFile already exists in diskPathsSubstitutionList: " + fileOnBackupDrive + ",  " + destFile);
                throw new Exception("ALTERR_SHAREDDISKRESTOREOPERATIONS_003|^|" + fileOnBackupDrive);
            }

            Log(method, "Adding DestFile diskPathsSubstitutionList: " + fileOnBackupDrive + ",  " + destFile);
            // these will track different paths for the directories containing the virtual disks
            // to be restored.  This is required if we are restoring to under a differently named source directory.
            diskPathsSubstitutionList.Add(fileOnBackupDrive, destFile);

            // File would be Virtual Hard Disk from here on.
            if (FileOp.Exists(destFile) && (isOverwrite == false))
            {
                Log(method, "File " + destFile + " already exists and parameter Overwrite is set to " + isOverwrite + " ");
                // file already exists and we are told not to overwrite it.
                throw new Exception("ALTERR_SHAREDDISKRESTOREOPERATIONS_002|^|" + destFile);
            }
            else if (FileOp.Exists(destFile))
            {
                // With overwrite on, the existing file is deleted now, before any data is
                // restored. If the restore fails later, the old disk is already gone.
                FileOp.SafeDelete(destFile, true);
            }

            Log(method, "Returning DestFile as: " + destFile);

            return destFile;
        }

        /// <summary>
        /// Writes a trace entry, including the exception if one is given
        /// </summary>
        /// <param name="methodName"></param>
        /// <param name="message"></param>
        /// <param name="ex"></param>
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
        /// Builds the before/after substitution list from the disk path mappings plus the machine
        /// ID change, then applies it to the restored files' parent links. A parent-lookup failure
        /// is not thrown; it comes back through postDiskRestoreWarning. Every other failure is
        /// wrapped as ALTERR_SHAREDRESTOREOPERATIONS_005.
        /// </summary>
        public void PostDiskRestoreMethods(string newGuid, List<string> pRestoredFileList,
            SortedList<string, string> substitutions, out Exception postDiskRestoreWarning)
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod().Name;

            restoredFileList = pRestoredFileList;
            // vssMetadata is reset to empty on every call. The metadata substitutions in
            // PerformDiskRestoreSubstitutions therefore work on an empty string unless something
            // else sets it in between.
            vssMetadata = string.Empty;
            bool isRestoreSuccessful = false;
            postDiskRestoreWarning = null; // Initially null, will be modified later if needed

            try
            {
                List<string[]> beforeAfterList = new List<string[]>();

                Log(method, "Adding Substitutions...");
                // SortedList keeps its keys in ascending ordinal-ignore-case order by default.
                // Reversing puts longer keys that share a prefix ahead of their shorter prefix,
                // for example "x_9A16.avhdx" before "x.avhdx" or "dir\a\b" before "dir\a". The
                // more specific path is then replaced before the shorter one can rewrite part of
                // it.
                foreach (KeyValuePair<string, string> kv in substitutions.Reverse())
                {
                    Log(method, "Adding Substitution: " + kv.Key + ", " + kv.Value);
                    beforeAfterList.Add(new string[] { kv.Key, kv.Value });
                }

                // Add Virtual Machine Guid Change to substitutions
                // Can't check hyperVMachinesInConfigFile for VM ID because it is not available in events now. Until we do, guid substitution is always done.
                if (!substitutions.ContainsKey(job.VirtualMachineSystemId))
                {
                    beforeAfterList.Add(new string[] { job.VirtualMachineSystemId, newGuid });
                }

                PerformDiskRestoreSubstitutions(beforeAfterList, out postDiskRestoreWarning);

                isRestoreSuccessful = true;
            }
            catch (Exception ex)
            {
                // The original exception, including any warning-path failure, is kept as the inner
                // exception under a single error code.
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_005", ex);
            }
            finally
            {
                if (!isRestoreSuccessful)
                {
                    Log(method, "Restore Failure");
                }
            }
        }

        /// <summary>
        /// Updates the parent paths of the restored (A)VHD(X) files using the before/after substitutions
        /// and applies the folder substitutions to the VSS metadata
        /// </summary>
        /// <param name="beforeAfterList"></param>
        /// <param name="setParentError"></param>
        private void PerformDiskRestoreSubstitutions(List<string[]> beforeAfterList,
            out Exception setParentError)
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod().Name;

            setParentError = null;

            Log(method, "Performing substitutions...");


            // hasParent is passed by ref and only reset on failure. It relies on GetParentPaths to
            // set it for every file, or a value from the previous disk could carry over.
            bool hasParent = false;
            try
            {
                Log(method, "Checking if any (A)VHD(X) parent disks need to be updated...");
                // GetParentPaths is wrapped into a try/catch so that files that fail are just skipped.
                foreach (string thisFile in restoredFileList.Where(IsFileHyperVDisk))
                {
                    Log(method, "Checking: " + thisFile);
                    string theRelativePath = "";
                    string theVolumePath = "";
                    string absPath = "";
                    try
                    {
                        logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(), method), "Getting parent paths for: " + thisFile);

                        providerFactory.VhdUtilities.GetParentPaths(thisFile, out hasParent, out theRelativePath, out theVolumePath, out absPath, logger);

                        logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(), method), "Completed getting parent paths for: " + thisFile);

                    }
                    catch (Exception ex)
                    {
                        // Any file whose parent lookup fails is treated as having no parent and
                        // skipped. Only the last such failure is kept in setParentError, which the
                        // caller receives as a warning.
                        hasParent = false;
                        Log(method, "CANNOT CHECK WHETHER DISK HAS PARENT", ex);
                        setParentError = new Exception("ALTERR_SHAREDRESTOREOPERATIONS_999", ex);
                    }

                    if (!hasParent)
                    {
                        Log(method, "Disk has no parent");
                        continue;
                    }

                    Log(method, "Calculated relative path as: " + theRelativePath);
                    Log(method, "Calculated volume path as: " + theVolumePath);
                    Log(method, "Calculated absolute path as: " + absPath);

                    string parentPath = absPath;
                    string newParent = parentPath;

                    Log(method, "Parent returned as: " + parentPath);

                    /// use your list of before and after entries
                    /// to alter the parent path if needed
                    Log(method, "Passing through substitution list");

                    //Do reverse substitutions since the patches are dependent on reassembled source dir structure during reverse substitutions
                    //E.g: C.Users.Lannoto.VMVol.ChN_10.FileBackup.Backup_2.avhdx.Backup_1 and C.Users.Lannoto.VMVol.ChN_10.FileBackup.Backup_2.avhdx
                    foreach (string[] googette in beforeAfterList)
                    {
                        // Replacements are plain substring replacements applied in list order, and
                        // each one works on the output of the previous one. Reordering
                        // beforeAfterList changes the resulting parent path.
                        newParent = newParent.Replace(googette[0], googette[1]);
                    }
                    Log(method, "New parent = " + newParent);


                    // The comparison ignores case, so a substitution that only changes letter case
                    // never rewrites the parent link.
                    if (!newParent.Equals(parentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Log(method, "Setting new parent...");

                        providerFactory.VhdUtilities.SetParentHardDisk(thisFile, newParent);

                        Log(method, "Parent set successfully");
                    }
                    else
                    {
                        Log(method, "No substitutions necessary");
                    }

                }
                /// START
                /// Being backwards compatible with this workaround of sorts present in previous code base v3 where they depend on allPathList to do the substitution that allows them to close the gaps. This way we are sure if for some reason some things are not pointing to where they should point to, we will at least fix it.
                // Only effects partial restore
                // Some substitutions might have only the disk snapshot guid as a part of the path. This means that paths that are a part of the snapshot path might not be updated correctly. 
                Log(method, "Doing extra before after substitutions for avhdx files' folder paths");

                //Get .avhdx substitutions
                List<string[]> currentBeforeAfterList = new List<string[]>();
                foreach (string[] u in beforeAfterList)
                {
                    // This collects the folders that differencing disks moved between. A disk
                    // mapped from D:\src\snap\x.avhdx to E:\vm\x.avhdx adds "D:\src\snap\" →
                    // "E:\vm\".
                    if (u[0].EndsWith("avhd", StringComparison.OrdinalIgnoreCase) || u[0].EndsWith("avhdx", StringComparison.OrdinalIgnoreCase))
                    {

                        string[] toAdd = new string[2] { BasicPathOps.AddSlash(Paths.GetDirectoryName(u[0])), BasicPathOps.AddSlash(Paths.GetDirectoryName(u[1])) };

                        // Only the first mapping seen for a source folder is kept. Later avhd(x)
                        // files from the same folder cannot map it to a different destination.
                        if (currentBeforeAfterList.FirstOrDefault(newEntry => newEntry[0] == toAdd[0]) == null)
                        {
                            currentBeforeAfterList.Add(toAdd);
                        }
                    }
                }
                foreach (var kn in currentBeforeAfterList)
                {
                    Log(method, "NEW Before/After Entry: " + kn[0] + ", " + kn[1]);
                }

                // Replace in VSS Metadata
                foreach (string[] shap in currentBeforeAfterList)
                {
                    // Folder paths carry a trailing slash, so "D:\src\snap\" does not match inside
                    // "D:\src\snapshots\".
                    vssMetadata = vssMetadata.Replace(shap[0], shap[1]);
                }


                if (!string.IsNullOrEmpty(vssMetadata))
                {
                    logger.StartRegion(logger.GetTypeMethodLabel(GetType().ToString(), method), "Listing metadata after substitutions");
                    Log(method, vssMetadata);
                    logger.EndRegion(logger.GetTypeMethodLabel(GetType().ToString(), method), "Listing metadata after substitutions");
                }
                /// END
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_002", ex);
            }
        }
    }
}
