/*
 * Builds the object keys of one realm from a base path. The fixed Data, VMs and realm-details keys
 * are set once in the constructor. Per-VM folders are named customer!cluster!vm, block keys come
 * from checksum hex, and the full key for a record joins a category folder with the name from
 * S3FilenameProvider. Combine is the single joining rule, putting / between folders and ! inside a
 * VM folder name, and lock-folder keys are delegated to an S3FileLockerPathProvider built over
 * this instance.
 */
namespace Lannoto.Providers.Deduplication.S3
{
    using System;

    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
    using Lannoto.Common.Core.Collections;
    using Lannoto.Contracts.Deduplication;
    using Lannoto.Contracts.Deduplication.Services;
    using Lannoto.Contracts.Deduplication.Stores.RecordBased;

    public class S3RealmPathProvider
    {
        public const string OldFileExtension = ".old";

        public const char FolderDelimiter = '/';

        public const char SpecialDelimiter = '!';

        /// <summary>
        /// Used verbatim as the prefix of every key. Combine does no trimming, so a trailing / here
        /// would produce a doubled separator.
        /// </summary>
        public readonly string RealmBasePath;

        public readonly string DataFolder;

        public readonly string VmsFolder;

        public readonly string RealmDetailsPath;

        public readonly S3FileLockerPathProvider FileLockerPathProvider;

        public S3RealmPathProvider(string basePath)
        {
            this.RealmBasePath = basePath;

            this.DataFolder = Combine(this.RealmBasePath, "Data");

            this.VmsFolder = Combine(this.RealmBasePath, "VMs");

            this.RealmDetailsPath = Combine(this.RealmBasePath, "Realm.altj");

            // Created last, after the folder fields are assigned, so those fields are already set
            // if it reads them. The string {0}.lock is the lock-name format it receives.
            this.FileLockerPathProvider = new S3FileLockerPathProvider(this, "{0}.lock");
        }

        public string GetRealmHashDetailsPath(byte[] realmHash)
        {
            string filename = $"H{ByteArray.ToHexString(realmHash)}.details.dat";
            return Combine(this.RealmBasePath, filename);
        }

        private string GetCustomerFolderSegment(string customerId)
        {
            if (customerId == null)
            {
                // A null customer maps to the reserved Default segment, which
                // GetVirtualMachinesInRealm in S3RealmQueryProvider turns back into null.
                return "Default";
            }

            // customerId may not be null, so "" is the stub, "Default" is reserved for "no customer" - not allowed
            if (customerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(customerId, "Default"))
            {
                throw new ArgumentException(nameof(customerId));
            }

            return $"{customerId}";
        }
        
        private string GetClusterFolderSegment(string clusterId)
        {
            if (string.IsNullOrEmpty(clusterId))
            {
                throw new ArgumentException("Cluster ID is required", nameof(clusterId));
            }

            return $"{clusterId}";
        }

        private string GetVmFolderSegment(string vmId)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentException("VM ID is required", nameof(vmId));
            }

            return $"{vmId}";
        }

        public string GetVmFolder(VirtualMachineIdentifier vm)
        {
            return this.GetVmFolder(vm.CustomerId, vm.ClusterId, vm.VmId);
        }

        public string GetVmFolder(string customerId, string clusterId, string virtualMachineId)
        {
            string cSegment = this.GetCustomerFolderSegment(customerId);
            string clSegment = this.GetClusterFolderSegment(clusterId);
            string vmSegment = this.GetVmFolderSegment(virtualMachineId);

            // For example, (null, c1, vm7) gives Default!c1!vm7. Joining with ! keeps a VM folder
            // as a single path segment.
            return Combine(Combine(cSegment, clSegment, true), vmSegment, true);
        }

        /// <summary>
        /// VM lock is the folder holding the lock files for the given VM
        /// </summary>
        /// <param name="vm">virtual machine id</param>
        /// <returns>A string holding the locks folder for the provided VirtualMachineIdentifier object</returns>
        public string GetVmSessionLock(VirtualMachineIdentifier vm)
        {
            return this.FileLockerPathProvider.GetFullLocksVmFolder(vm);
        }

        /// <summary>
        /// VM folder: VMs/customer!cluster!VM
        /// This is different from GetVmCfgFolder where we have Cfg files!
        /// </summary>
        /// <param name="vm">virtual machine id</param>
        /// <returns>A string holding the folder path for the provided VirtualMachineIdentifier object</returns>
        public string GetVmFolderPath(VirtualMachineIdentifier vm)
        {
            // For example, this gives base/VMs/Default!c1!vm7.
            return Combine(this.VmsFolder, this.GetVmFolder(vm));
        }

        /// <summary>
        /// Cfg folder of the VM
        /// </summary>
        /// <param name="vm">virtual machine id</param>
        /// <returns>A string holding the Cfg folder path for the provided VirtualMachineIdentifier object</returns>
        public string GetVmCfgFolderPath(VirtualMachineIdentifier vm)
        {
            // For example, this gives base/VMs/Default!c1!vm7/cfg.
            return Combine(this.VmsFolder, this.GetVmCfgFolder(vm));
        }

        public string GetVmCfgFolder(VirtualMachineIdentifier vm)
        {
            return Combine(this.GetVmFolder(vm), "cfg");
        }

        public string GetBlockKey(byte[] plaintextChecksum)
        {
            string id = ByteArray.ToHexString(plaintextChecksum);
            // Blocks are stored flat under base/Data, with one key per checksum hex string.
            return Combine(this.DataFolder, id);
        }

        /// <summary>
        /// The result is base/folder/name, for example base/VMs/Default!c1!vm7/BackupData.dat.altc,
        /// or null when the category has no folder.
        /// </summary>
        public string GetFilePath(Record fileInfo)
        {
            var folder = this.GetFolder(fileInfo);
            // Only OffsiteProtectionDb yields null, and it returns here before GetFileName, whose
            // default case would throw for that category.
            if (folder == null)
            {
                return null;
            }

            var name = S3FilenameProvider.GetFileName(fileInfo);
            var key = Combine(folder, name);
            return Combine(this.RealmBasePath, key);
        }

        public string GetFolder(Record fileInfo)
        {
            // Folders are relative to the realm base, which GetFilePath adds in front. Invalid
            // maps to Data here, but GetFileName still rejects it.
            switch (fileInfo.Category)
            {
                case Categories.FreeSpaceDb:
                case Categories.BlackBlockListDb:
                case Categories.Invalid:
                    return "Data";

                case Categories.MappingDb:
                case Categories.PartialMappingDb:
                case Categories.BackupData:
                case Categories.InterimMappingDb:
                case Categories.PartialInterimMappingDb:
                case Categories.LifetimeDb:
                    // Every VM category must carry an EntityPayload whose Entity is a
                    // VirtualMachineIdentifier; otherwise these casts throw InvalidCastException.
                    var mapdbPayload = (EntityPayload)fileInfo.Payload;
                    var vmFolder = this.GetVmFolder((VirtualMachineIdentifier)mapdbPayload.Entity);
                    return Combine("VMs", vmFolder);
                case Categories.VmConfig:
                    var cfgPayload = (EntityPayload)fileInfo.Payload;
                    var cfgFolder = this.GetVmCfgFolder((VirtualMachineIdentifier)cfgPayload.Entity);
                    return Combine("VMs", cfgFolder);

                case Categories.OffsiteProtectionDb:
                    return null;
                default:
                    throw new ArgumentException($"Unsupported FileCategory: {fileInfo}", nameof(fileInfo));
            }
        }

        public static string GetOldFileKey(string key)
        {
            // For example, a key ending in BackupData.dat.altc becomes one ending in
            // BackupData.dat.altc.old.
            return key + OldFileExtension;
        }

        internal static string Combine(string part1, string part2, bool specialSeperator = false)
        {
            // There is no trimming or escaping. Combine(a, b) gives a/b and Combine(a, b, true)
            // gives a!b, and an empty part2 leaves a trailing separator.
            var separator = specialSeperator ? SpecialDelimiter : FolderDelimiter;

            return part1 + separator + part2;
        }
    }
}
