/*
 * Builds the folder and file paths used under a backup location's root: the Locks and Origin
 * folders, realm folders named by GUID, realm hash files and the repair lock file. Only Disk and
 * Network locations are accepted, and the root folder name depends on whether the backup is
 * primary.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Utils;

namespace Lannoto.Store.Foundation.Providers
{
    public class RootPathProvider
    {
        /// <summary>
        /// Matches a path ending in a backslash followed by a hyphenated 8-4-4-4-12 hex GUID in
        /// either letter case, which is the folder name form GetRealmFolder produces.
        /// </summary>
        public static readonly Regex RealmRegex =
            new Regex(
                @"\\[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$",
                RegexOptions.Compiled);

        public readonly string RootPath;

        public FolderBackupLocation BackupLocation;

        /// <summary>
        /// Create a new root path provider for a given backup location
        /// </summary>
        /// <param name="backupLocation"></param>
        /// <param name="isPrimaryBackup">Is the origin folder for a primary backup?</param>
        public RootPathProvider(FolderBackupLocation backupLocation, bool isPrimaryBackup)
        {
            // Unsupported location types are rejected before any field is set.
            if ((backupLocation.BackupLocationType != BackupLocationType.Disk
                 && backupLocation.BackupLocationType != BackupLocationType.Network))
            {
                throw new ArgumentException(
                    $"Backup location type {backupLocation.BackupLocationType} is not supported");
            }

            BackupLocation = backupLocation;

            var normalPath = backupLocation.Path.FixLongPath();

            // For example, a primary backup at D:\Backups gets the root D:\Backups\LannotoV9, and
            // any other backup gets D:\Backups\LannotoV9S.
            RootPath = Path.Combine(normalPath, GetRootFolderName(isPrimaryBackup));
        }


        /// <summary>
        /// Gets the path to the origin locks folder
        /// </summary>
        public string OriginLocksFolderPath => Path.Combine(RootPath, @"Locks");

        /// <summary>
        /// Gets the path to the origin folder
        /// </summary>
        public string OriginFolderPath => Path.Combine(RootPath, @"Origin");
        public static string GetRootFolderName(bool isPrimaryBackup)
        {
            return isPrimaryBackup == false
                ? "LannotoV9S"
                : "LannotoV9";
        }

        public static string RealmHashAsString(byte[] realmHash)
        {
            return realmHash.ToHexString();
        }

        public static string GetRealmHashFilename(byte[] realmHash)
        {
            // The D format specifier has no effect on a string argument, so the name is H, then
            // the hex text, then .altj.
            return string.Format("H{0:D}.altj", RealmHashAsString(realmHash));
        }

        public string GetRealmHashPath(byte[] realmHash)
        {
            var filename = GetRealmHashFilename(realmHash);
            return Path.Combine(RootPath, filename);
        }

        public static string GetRealmFolderName(Guid realmId)
        {
            // Every realm folder path goes through this check, so a realm with an empty id can
            // never get a folder.
            if (realmId == Guid.Empty)
            {
                throw new ArgumentException("Empty realm ID is not allowed");
            }

            // Default GUID formatting gives the lowercase hyphenated form that RealmRegex matches.
            return $"{realmId}";
        }

        public string GetRealmFolder(Guid realmId)
        {
            return Path.Combine(RootPath, GetRealmFolderName(realmId));
        }

        public RealmFolderPathProvider GetRealmPathProvider(Guid realmId)
        {
            // Each call creates a new provider rooted at the realm folder, using the shared
            // filename provider instance.
            return new RealmFolderPathProvider(GetRealmFolder(realmId), BackupLocationFilenameProvider.Instance);
        }


        #region Repair

        /// <summary>
        /// Gets the filepath to the repair.lock file
        /// </summary>
        public string RepairLockFilePath => Path.Combine(RootPath, "Repair.lock");

        #endregion
    }
}
