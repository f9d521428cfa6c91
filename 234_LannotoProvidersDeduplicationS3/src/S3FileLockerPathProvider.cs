/*
 * Builds lock-file paths that mirror the realm's data layout under a Locks folder. The constructor
 * fixes the Locks and Locks/VMs folders below the realm base path. Each method asks the realm path
 * provider for the data-side folder of a VM or record and re-roots it below one of those folders
 * with S3RealmPathProvider.Combine. Only strings are built here, and no S3 request is made.
 */
using System.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Providers.Deduplication.S3.Contracts;
using Amazon.S3.Model;
using FileShare = System.IO.FileShare;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Deduplication.S3
{
    public class S3FileLockerPathProvider
    {
        /// <summary>
        /// The {0} placeholder receives the record's file name. A pattern without it gives every
        /// record the same lock name, and stray braces make string.Format throw.
        /// </summary>
        public const string DefaultLockFileNamePattern = "{0}.lock";
        public readonly string LockFileNamePattern;
        public readonly string RealmBasePath;
        public readonly string LocksFolder;
        public readonly string LocksVmsFolder;
        private readonly S3RealmPathProvider pathProvider;

        public S3FileLockerPathProvider(S3RealmPathProvider pathProvider, string lockFileNamePattern = DefaultLockFileNamePattern)
        {
            this.pathProvider = pathProvider;
            RealmBasePath = pathProvider.RealmBasePath;
            LockFileNamePattern = lockFileNamePattern;
            // Computed once from the realm base path, so later changes to pathProvider are not
            // reflected in these folders.
            LocksFolder = S3RealmPathProvider.Combine(RealmBasePath, "Locks", false);
            LocksVmsFolder = S3RealmPathProvider.Combine(LocksFolder, "VMs", false);
        }

        public string GetFullLocksVmFolder(VirtualMachineIdentifier vm)
        {
            // The VM's data folder is nested under Locks/VMs, so each VM's locks are grouped apart
            // from record locks.
            var vmFolder = pathProvider.GetVmFolder(vm);
            return S3RealmPathProvider.Combine(LocksVmsFolder, vmFolder, false);
        }

        public string GetFullLocksVmCfgFolder(VirtualMachineIdentifier vm)
        {
            var vmFolder = pathProvider.GetVmCfgFolder(vm);
            return S3RealmPathProvider.Combine(LocksVmsFolder, vmFolder, false);
        }

        /// <summary>
        /// Get the lock file path present in the "Repository location/locks/Cloud Backup Server+Workstation" folder for the given
        /// file within a dedup set.
        /// </summary>
        public string GetLockFilePath(Record fileInfo)
        {
            // Example: folder F, file name N and the default pattern give "N.lock", which is
            // joined to F and then placed under LocksFolder, so the lock sits beside the mirrored
            // location of the record.
            var folder = pathProvider.GetFolder(fileInfo);
            var filename = S3FilenameProvider.GetFileName(fileInfo);
            var lockFilename = string.Format(LockFileNamePattern, filename);
            var targetFolder = S3RealmPathProvider.Combine(folder, lockFilename, false);
            return S3RealmPathProvider.Combine(LocksFolder, targetFolder, false);
        }
    }
}
