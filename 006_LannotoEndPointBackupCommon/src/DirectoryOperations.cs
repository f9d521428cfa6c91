/*
 * Each CreateDirectory outcome maps to one CreateNewFolderResult, with checks ordered from
 * cheapest to the disk write. ListDirectory builds each entry from SubDirectories, and
 * HasSubDirectories reuses that filter, so an entry's child flag agrees with what listing that
 * child would return. An unreadable child only clears its flag, while an error reading root itself
 * leaves ListDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.EndPointBackup.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Common
{
    /// <summary>
    /// Browses and creates folders for the backup location pickers.
    /// </summary>
    public static class DirectoryOperations
    {
        /// <summary>
        /// Creates folderName under path.
        /// </summary>
        public static CreateNewFolderResult CreateDirectory(string path, string folderName)
        {
            // The name is checked before the disk is touched, so a name such as "a/b" is refused
            // rather than combined into a nested path.
            if (string.IsNullOrWhiteSpace(folderName) || folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return CreateNewFolderResult.InvalidFolderName;
            }
            if (!Directory.Exists(path))
            {
                return CreateNewFolderResult.HostDoesNotExist;
            }
            string fullPath = Path.Combine(path, folderName);
            // Directory.CreateDirectory succeeds on an existing folder, so this case is caught
            // first to report it.
            if (Directory.Exists(fullPath))
            {
                return CreateNewFolderResult.FolderAlreadyExists;
            }
            try
            {
                Directory.CreateDirectory(fullPath);
                return CreateNewFolderResult.CreatedSuccessfully;
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                // Only access and I/O failures become Error; any other exception leaves the
                // method.
                return CreateNewFolderResult.Error;
            }
        }

        /// <summary>
        /// The folders directly under root ("C:" stands for the drive's root), leaving out hidden
        /// and system folders when asked.
        /// </summary>
        public static List<DirectoryDetails> ListDirectory(string root, bool ignoreHiddenOrSystem)
        {
            // On Windows, "C:" alone means the drive's current folder, so "C:" becomes "C:\" to
            // list the root.
            if (root.EndsWith(":"))
            {
                root += Path.DirectorySeparatorChar;
            }
            // ToList runs the lazy enumeration here, and each entry costs a further enumeration of
            // its own children.
            return SubDirectories(new DirectoryInfo(root), ignoreHiddenOrSystem)
                .Select(d => new DirectoryDetails
                {
                    ParentDirectoryFullPath = d.Parent?.FullName,
                    DirectoryName = d.Name,
                    DirectoryFullPath = d.FullName,
                    HasChildDirectories = HasSubDirectories(d, ignoreHiddenOrSystem)
                })
                .ToList();
        }

        static IEnumerable<DirectoryInfo> SubDirectories(DirectoryInfo directory, bool ignoreHiddenOrSystem)
        {
            return directory.EnumerateDirectories()
                .Where(d => !ignoreHiddenOrSystem || (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0);
        }

        static bool HasSubDirectories(DirectoryInfo directory, bool ignoreHiddenOrSystem)
        {
            try
            {
                // Any stops at the first match, so a large folder is not read through.
                return SubDirectories(directory, ignoreHiddenOrSystem).Any();
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                return false;
            }
        }
    }
}
