/*
 * Locates a file catalogue by local path, disk identifier and volume, and groups such catalogues
 * with FLR backup information.
 */
using System.Collections.Generic;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class FileCatalogueInfo
    {
        public string LocalFilePath { get; set; }
        public string DiskIdentifier { get; set; }
        public VolumeInfo VolumeInfo { get; set; }
    }

    public class CustomFileInfo
    {
        public List<FlrBackupInfo> FlrBackupInfos { get; set; }
        public List<FileCatalogueInfo> FileCatalogues { get; set; }

        /// <summary>
        /// Only FileCatalogues is created here; FlrBackupInfos starts null.
        /// </summary>
        public CustomFileInfo()
        {
            FileCatalogues = new List<FileCatalogueInfo>();
        }
    }
}
