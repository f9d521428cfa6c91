/*
 * Builds a working folder for one consumer type, and optionally one region, under a given root,
 * creating it on disk when the object is constructed. The constructor resolves that folder once
 * into a readonly field. Each property then joins it with a name from FilesAndFolders; log and
 * cache file paths go through LogFolder and CacheFolder. The properties only build paths and do
 * not create the log or cache subfolders.
 */
using System;
using System.IO;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Provider.FileFolderManager
{
    internal class FileFolderManagerProvider : IFileFolderManagerProvider
    {
        private readonly string workingFolder;

        internal FileFolderManagerProvider(string workingFolder, ConsumerType consumerType, string regionId = null)
        {
            // The folder is fixed here, so another consumer type or region needs a new instance.
            this.workingFolder = ConstructWorkingFolder(workingFolder, consumerType, regionId);
        }

        /// <summary>
        /// Other consumer types use their enum member name as the folder. For example, root R, a
        /// member named X and region "eu" give R\X\eu. An undefined enum value makes GetName return
        /// null, and Path.Combine then throws ArgumentNullException.
        /// </summary>
        private string ConstructWorkingFolder(string workingFolder, ConsumerType consumerType, string regionId = null)
        {
            var consumerTypeName = Enum.GetName(typeof(ConsumerType), consumerType);

            switch (consumerType)
            {
                case ConsumerType.LannotoVmBackup:
                    // Strips the resource value from the enum name, so with "Lannoto" a member
                    // named LannotoBackup would give a folder named Backup. With the case shown, a
                    // name without that text stays as it is.
                    consumerTypeName = consumerTypeName.Replace(FilesAndFolders.Lannoto, "");
                    break;
                case ConsumerType.LannotoOffsiteServer:
                    // The folder name comes from a constant, not from the enum name.
                    consumerTypeName =FilesAndFolders.OffsiteBackupServerConsumerFolder;
                  break;
            }

            // A null or empty region id drops the region level, leaving the folder directly under
            // the consumer folder.
            var consumerWorkingFolder = string.IsNullOrEmpty(regionId)
                ? Path.Combine(workingFolder, consumerTypeName)
                : Path.Combine(workingFolder, consumerTypeName, regionId);


            if (!Directory.Exists(consumerWorkingFolder))
            {
                // CreateDirectory also creates any missing parent folders, including the root.
                Directory.CreateDirectory(consumerWorkingFolder);
            }

            return consumerWorkingFolder;
        }


        public string LogFolder => Path.Combine(workingFolder, FilesAndFolders.LogFolder);

        public string CacheFolder => Path.Combine(workingFolder, FilesAndFolders.CacheFolder);

        /// <summary>
        /// The log and cache file paths nest one level deeper, inside LogFolder or CacheFolder.
        /// </summary>
        public string BaasLogFile => Path.Combine(LogFolder, FilesAndFolders.BaasLogFile);

        public string AuthenticationCacheFile => Path.Combine(CacheFolder, FilesAndFolders.AuthenticationCacheFile);

        public string ConfigurationParameters => Path.Combine(workingFolder, FilesAndFolders.ConfigurationParameters);

        public string PreConfiguredRegionInstance => Path.Combine(workingFolder, FilesAndFolders.PreConfiguredRegionInstance);

        /// <summary>
        /// Like the configuration files, this file sits directly in the working folder.
        /// </summary>
        public string Roe => Path.Combine(workingFolder, FilesAndFolders.RoeFile);

        public string PreviousInfrastructure => Path.Combine(CacheFolder, FilesAndFolders.PreviousInfrastructure);

        public string FreeSpaceDelta => Path.Combine(CacheFolder, FilesAndFolders.FreeSpaceAlertDelta);

        public string OfficeLogFile => Path.Combine(LogFolder, FilesAndFolders.OfficeLogFile);

        public string PhysicalServerLogFile =>Path.Combine(LogFolder, FilesAndFolders.PhysicalServerLogFile);

        public string EndpointLogFile => Path.Combine(LogFolder, FilesAndFolders.EndpointLogFile);

        public string VmBackupLogFile => Path.Combine(LogFolder, FilesAndFolders.VmBackupLogFile);

        public string MpmLogFile => Path.Combine(LogFolder, FilesAndFolders.MpmLogFile);
    }
}
