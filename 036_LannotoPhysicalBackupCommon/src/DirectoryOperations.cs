using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Exceptions;

namespace Lannoto.PhysicalBackup.Common
{
    /// <summary>
    /// Browses and creates folders for the backup location pickers.
    /// </summary>
    public static class DirectoryOperations
    {
        /// <summary>
        /// Creates folderName under path. Throws DirectoryAlreadyExistsException when that folder
        /// is there already.
        /// </summary>
        public static bool CreateDirectory(string path, string folderName)
        {
            string fullPath = Path.Combine(path, folderName);
            if (Directory.Exists(fullPath))
            {
                throw new DirectoryAlreadyExistsException();
            }

            Directory.CreateDirectory(fullPath);
            return true;
        }

        /// <summary>
        /// The folders directly under root ("C:" stands for the drive's root), leaving out hidden
        /// and system folders when asked.
        /// </summary>
        public static List<DirectoryDetails> ListDirectory(string root, bool ignoreHiddenOrSystem)
        {
            if (root.EndsWith(":"))
            {
                root += Path.DirectorySeparatorChar;
            }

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

        private static IEnumerable<DirectoryInfo> SubDirectories(DirectoryInfo directory, bool ignoreHiddenOrSystem)
        {
            return directory.EnumerateDirectories()
                .Where(d => !ignoreHiddenOrSystem || (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0);
        }

        private static bool HasSubDirectories(DirectoryInfo directory, bool ignoreHiddenOrSystem)
        {
            try
            {
                return SubDirectories(directory, ignoreHiddenOrSystem).Any();
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                return false;
            }
        }
    }
}
