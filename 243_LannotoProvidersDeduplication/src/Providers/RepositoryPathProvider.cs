/*
 * Builds every path of a deduplication repository from a backup location and a root folder name:
 * the base path, the lock, archive, realm database, repair and dedup set locations, and per-entity
 * dedup set file names. The static FindRootFolderNames overloads work in the other direction. They
 * probe a folder tree for an existing repository by looking for the compressed realm database
 * file, and return its folder relative to the searched folder. An instance stores only the
 * location, the lock provider and BasePath, and each instance path property is recomputed from
 * BasePath on every access.
 */
using System;
using System.Collections.Generic;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class RepositoryPathProvider
    {
        public readonly BackupLocation Location;
        public readonly IFileLockerPathProvider FileLockerPathProvider;
        public readonly string BasePath;

        public RepositoryPathProvider(BackupLocation location, string rootFolderName)
        {
            // The repository lives in a folder (its paths and lock files hang off the location's
            // path), so object-store locations, S3 and Google Cloud Storage, are refused before
            // any path is built.
            if (location.LocationType == LocationType.S3 || location.LocationType == LocationType.GCStorage)
                throw new ArgumentException($"Backup location type {location.LocationType} is not supported");

            Location = location;
            // The location's string form serves as the folder path, so every later path hangs off
            // this value.
            BasePath = Paths.Combine(location.ToString(), rootFolderName);

            // LocksFolder reads BasePath, so BasePath must be assigned before this line or the
            // lock folder would be built from null.
            FileLockerPathProvider = new FileLockerPathProviderSeparateFolder(BasePath, LocksFolder, "{0}.lock");
        }

        /// <summary>
        /// Check if folder contains subfolders with DB/DedupSets folders and add them to the list
        /// </summary>
        /// <returns>True if any elements were added to the list</returns>
        static bool FindRootFolderNames(IList<string> result, string baseFolder, string folder)
        {
            // The starting count lets the return value tell whether this call added entries, even
            // when the list already held some.
            var offset = result.Count;
            var path = Paths.Combine(folder, FileAndFolderNames.V7BasePath);
            if (FileOp.Exists(Paths.Combine(path, "Realm.altdb.altc")))
                result.Add(Paths.MakeRelative(path, baseFolder));

            // Both layouts are checked independently, so one folder can contribute two entries.
            path = Paths.Combine(folder, FileAndFolderNames.V7SBasePath);
            if (FileOp.Exists(Paths.Combine(path, "Realm.altdb.altc")))
                result.Add(Paths.MakeRelative(path, baseFolder));

            return result.Count > offset;
        }

        public static IList<string> FindRootFolderNames(string baseFolder)
        {
            if (string.IsNullOrEmpty(baseFolder))
                throw new ArgumentException(@"Base folder is required",nameof(baseFolder));

            var result = new List<string>();

            if (FileOp.Exists(Paths.Combine(baseFolder, "Realm.altdb.altc")))
            {
                result.Add(string.Empty); // Store path is at the root
                // Returning here skips every deeper probe, so a root-level store yields exactly
                // one entry.
                return result;
            }

            // The base folder's own versioned subfolders take priority; when either matches,
            // first-level folders are never scanned.
            if (FindRootFolderNames(result, baseFolder, baseFolder))
                return result;

            // Check first level folders
            var subFolders = FolderSearch.GetDirectories(baseFolder);
            var folderCount = 0;
            foreach (var folder in subFolders)
            {
                // Scanning stops at the first subfolder that yields any match, in the order
                // GetDirectories returns them, so at most one subfolder's entries are returned.
                if (FindRootFolderNames(result, baseFolder, folder))
                    break;

                folderCount++;

                // The counter grows only for folders without a match, so at most 1001 subfolders
                // are probed before giving up.
                if (folderCount > 1000) // Safeguard against backoffice misconfiguration
                    break;
            }

            return result;
        }

        public static IList<string> FindRootFolderNames(BackupLocation location)
        {
            return FindRootFolderNames(location.ToString());
        }

        public string LocksFolder => Paths.Combine(BasePath, @"Locks");
        public string ArchiveFolder => Paths.Combine(BasePath, "LannotoTrash");

        public string GetUniqueArchiveFolder(DateTime timestamp)
        {
            // The K specifier renders a UTC time as "Z", so requiring UTC keeps every archive
            // folder name in one zone.
            if (timestamp.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));

            // Append a UUID to the folder name to distinguish removals that occurred running in parallel
            var uniqueIdentifier = Guid.NewGuid();
            // The result is ArchiveFolder, then the timestamp, then the GUID as 32 hex digits
            // without hyphens.
            return Paths.CombineMultiple(
                ArchiveFolder,
                $"{timestamp:yyyyMMdd'T'HHmmssK}",
                $"{uniqueIdentifier:N}");
        }

        public string GetUniqueArchiveFolder()
        {
            // UtcNow has Utc kind, so this overload always passes the UTC check.
            return GetUniqueArchiveFolder(DateTime.UtcNow);
        }

        public string RealmDbPath => Paths.Combine(BasePath, "Realm.altdb.altc");
        public string DedupSetPath => Paths.Combine(BasePath, "DedupSets");

        public string GetEntityDedupSetFilePath(string dedupServiceId, EntityIdentifier entity)
        {
            if(entity == null)
                throw new ArgumentNullException(nameof(entity));
            // Whitespace-only ids are rejected too, with ArgumentNullException even when the value
            // is not null.
            if (string.IsNullOrWhiteSpace(dedupServiceId))
                throw new ArgumentNullException(nameof(dedupServiceId));

            switch (entity)
            {
                case VirtualMachineIdentifier virtualMachine:
                {
                    // A null customer maps to "Default", so an explicit empty or "Default" id (any
                    // case) is refused; otherwise it would share a file with customer-less
                    // entities.
                    if (virtualMachine.CustomerId != null && (virtualMachine.CustomerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(virtualMachine.CustomerId, "Default")))
                        throw new ArgumentException(nameof(virtualMachine.CustomerId));
                    var customerId = virtualMachine.CustomerId != null ? $"{virtualMachine.CustomerId}" : "Default";

                    if (string.IsNullOrEmpty(virtualMachine.ClusterId))
                        throw new ArgumentException(@"Cluster ID is required",nameof(virtualMachine.ClusterId));
                    var clusterId = $"{virtualMachine.ClusterId}";

                    if (string.IsNullOrEmpty(virtualMachine.VmId))
                        throw new ArgumentException(@"VM ID is required", nameof(virtualMachine.VmId));
                    var vmId = $"{virtualMachine.VmId}";

                    // Example: service "svc", no customer, cluster "c1", VM "v9" gives
                    // DedupSets/VM_svc_Default_c1_v9.txt.
                    return Paths.Combine(DedupSetPath, $"VM_{dedupServiceId}_{customerId}_{clusterId}_{vmId}.txt");
                }

                case PhysicalMachineIdentifier physicalMachine:
                    if (physicalMachine.CustomerId != null && (physicalMachine.CustomerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(physicalMachine.CustomerId, "Default")))
                        throw new ArgumentException(nameof(physicalMachine.CustomerId));
                    var pmCustomerId = physicalMachine.CustomerId != null ? $"{physicalMachine.CustomerId}" : "Default";

                    if (string.IsNullOrEmpty(physicalMachine.PmId))
                        throw new ArgumentException(@"PmId ID is required", nameof(physicalMachine.PmId));
                    var pmId = $"{physicalMachine.PmId}";

                    // Physical machines have no cluster part; service "svc", customer "acme",
                    // machine "p1" gives PM_svc_acme_p1.txt.
                    return Paths.Combine(DedupSetPath, $"PM_{dedupServiceId}_{pmCustomerId}_{pmId}.txt");
            }

            // Reached for any entity type other than the two cases above.
            throw new NotSupportedException("unknown entity type");
        }

        public static string RealmDbUncompressedFilename => "Realm.altdb";

        /// <summary>
        /// The D format writes the GUID with hyphens, and this folder name is the root handed to
        /// the realm path provider below.
        /// </summary>
        public string GetRealmFolder(Guid realmId) => Paths.Combine(BasePath, $"{realmId:D}");

        public Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers.RealmPathProvider GetRealmPathProvider(Guid realmId) =>
            new Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers.RealmPathProvider(GetRealmFolder(realmId));

        public string MakeRelative(string fullPath) => Paths.MakeRelative(fullPath, BasePath);

        public string RepairLockFilePath => Paths.Combine(BasePath, "Repair");
    }
}
