/*
 * Policy directory entries with encrypted paths and exclusions, converted into the agent's
 * FlrBackupInfo form for a backup run.
 */
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class PolicyExcludedDirectory
    {
        public LannotoEncryptedString Directory { get; set; }

        public List<string> ExcludedFileWildcards { get; set; }
    }


    public class PolicyIncludedDirectory
    {
        public LannotoEncryptedString Directory { get; set; }

        public List<PolicyExcludedDirectory> ExcludedSubDirectories { get; set; }

        /// <summary>
        /// Copies Directory as is and builds a new exclusion list with one ExcludedDirectoryInfo
        /// per entry. A null ExcludedSubDirectories yields an empty list. Each wildcard list is
        /// shared with the source, not copied.
        /// </summary>
        public FlrBackupInfo MapToBackupInfo()
        {
            FlrBackupInfo backupInfo = new FlrBackupInfo()
            {
                Directory = Directory,
                ExcludedSubDirectories = new List<ExcludedDirectoryInfo>()
            };
            if (ExcludedSubDirectories != null)
            {
                foreach (var excSubDir in ExcludedSubDirectories)
                {
                    backupInfo.ExcludedSubDirectories.Add(new ExcludedDirectoryInfo { Directory = excSubDir.Directory, ExcludedFileWildcards = excSubDir.ExcludedFileWildcards });
                }
            }

            return backupInfo;
        }
    }
}
