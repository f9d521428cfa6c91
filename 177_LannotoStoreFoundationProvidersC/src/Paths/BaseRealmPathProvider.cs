/*
 * Builds the storage paths for files that belong to one realm. The constructor lays out a fixed
 * tree under the realm folder: M for metadata, with E and D beneath it. GetFileDirectory maps each
 * FileCategory to one of those folders, reading an entity or an id from the file's payload where
 * the folder depends on one. GetFilePath then appends the name from the injected filename
 * provider. GetLockFilePath appends the uncompressed name instead, so a lock path does not change
 * with compression or timestamping. All paths use '/' as separator.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public abstract class BaseRealmPathProvider : IRealmPathProvider, IPPFPathProvider
    {
        #region Fields

        /// <summary>
        /// Supplies the names of the files themselves and comes from the caller, so it may produce
        /// compressed or timestamped names.
        /// </summary>
        private readonly IFilenameProvider _fileNameProvider;
        private readonly IFilenameProvider _lockNameProvider = UncompressedFilenameProvider.Instance;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Derives the realm folder from the descriptor's root folder and realm id; an empty realm
        /// id throws in GetRealmDirectoryName.
        /// </summary>
        protected BaseRealmPathProvider([NotNull] RealmSessionOperationDescriptor sessionDescriptor, [NotNull] IFilenameProvider filenameProvider)
            : this(GetRealmFolder(sessionDescriptor.RootFolderName, sessionDescriptor.RealmId), filenameProvider)
        {
        }

        protected BaseRealmPathProvider(string realmFolder, [NotNull] IFilenameProvider filenameProvider)
        {
            _fileNameProvider = filenameProvider;

            // Example: a realm folder of "root/<32 hex digits>/" gives MetadataPath "root/<32 hex
            // digits>/M", EntityPath ".../M/E" and DataFolder ".../M/D". Combine adds no second
            // slash after the trailing one.
            RealmPath = realmFolder;
            MetadataPath = PathHelpers.Combine(RealmPath, "M");
            EntityPath = PathHelpers.Combine(MetadataPath, "E");
            DataFolder = PathHelpers.Combine(MetadataPath, "D");
        }
        
        #endregion Constructors

        #region Properties

        public string RealmPath { get; }
        public string MetadataPath { get; }
        public string EntityPath { get; }
        public string DataFolder { get; }

        #endregion Properties

        #region
        
        /// <summary>
        /// The realm id is written as 32 hex digits without hyphens. The trailing '/' marks the
        /// result as a directory for IsDirectoryPath.
        /// </summary>
        public static string GetRealmFolder(string rootFolderName, Guid realmId)
        {
            return PathHelpers.Combine(rootFolderName, PathHelpers.GetRealmDirectoryName(realmId) + "/");
        }

        public string GetEntityFolder(EntityIdentifier entity)
        {
            return PathHelpers.Combine(EntityPath, PathHelpers.GetEntityName(entity));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The cast throws InvalidCastException if the payload is not an EntityPayload; the payload
        /// casts below fail the same way for their types.
        /// </summary>
        private string GetEntityFolder(FileMetadata fileInfo)
        {
            var entity = ((EntityPayload) fileInfo.Payload).Entity;
            return GetEntityFolder(entity);
        }

        private string GetDataIdFolder(FileMetadata fileInfo)
        {
            var payload = (IdPayload) fileInfo.Payload;
            return GetPPFFolder(payload.Id);
        }

        /// <summary>
        /// Gives D/&lt;id&gt;/E/&lt;entity name&gt;, a per-entity folder nested under the folder of
        /// one data id.
        /// </summary>
        private string GetDataIdEntityFolder(FileMetadata fileInfo)
        {
            var payload = (EntityIdPayload) fileInfo.Payload;
            return PathHelpers.Combine(DataFolder, payload.Id.ToString(), "E", PathHelpers.GetEntityName(payload.Entity));
        }

        private string GetEntityCfgFolder(FileMetadata fileInfo)
        {
            return PathHelpers.Combine(GetEntityFolder(fileInfo), "cfg");
        }

        #endregion Private methods

        public virtual string GetFilePath(FileMetadata fileInfo)
        {
            return GetFilePath(fileInfo, _fileNameProvider);
        }

        public string GetLockFilePath(FileMetadata fileInfo)
        {
            return GetFilePath(fileInfo, _lockNameProvider);
        }

        private string GetFilePath(FileMetadata fileInfo, IFilenameProvider filenameProvider)
        {
            var folder = GetFileDirectory(fileInfo);
            var filename = filenameProvider.GetFileName(fileInfo);
            return PathHelpers.Combine(folder, filename);
        }

        /// <summary>
        /// Categories are grouped by where their files live. Shared files go directly in
        /// DataFolder, per-id files in D/&lt;id&gt;, and per-id-and-entity files in
        /// D/&lt;id&gt;/E/&lt;entity&gt;. Per-entity files go in E/&lt;entity&gt;, with Cfg one
        /// level deeper in cfg, and SpecialTimestamp files go directly in EntityPath. Any other
        /// category throws ArgumentException.
        /// </summary>
        public string GetFileDirectory(FileMetadata fileInfo)
        {
            string folder;
            switch (fileInfo.Category)
            {
                case FileCategory.DeadPpfCollector:
                case FileCategory.PPF:
                case FileCategory.PPFStats:
                case FileCategory.HealthMonitor:
                case FileCategory.BLDB:
                    folder = DataFolder;
                    break;

                case FileCategory.IndividualLink:
                case FileCategory.PartitionMarker:
                case FileCategory.HealthMonitorContinuation:
                    folder = GetDataIdFolder(fileInfo);
                    break;

                case FileCategory.SoloLinkForEntity:
                case FileCategory.CleanupCutoff:
                    folder = GetDataIdEntityFolder(fileInfo);
                    break;

                case FileCategory.LivingLink:
                case FileCategory.DeadLink:
                    folder = GetEntityFolder(fileInfo);
                    break;

                case FileCategory.LastSuccessfulTimestamp:
                case FileCategory.Lifespan:
                case FileCategory.IntegrityLog:
                case FileCategory.EntityCustom:
                case FileCategory.Misc:
                    folder = GetEntityFolder(fileInfo);
                    break;

                case FileCategory.Cfg:
                    folder = GetEntityCfgFolder(fileInfo);
                    break;

                case FileCategory.SpecialTimestamp:
                    folder = EntityPath;
                    break;

                default:
                    throw new ArgumentException($"Unsupported FileCategory: {fileInfo}", nameof(fileInfo));
            }
            // The trailing '/' is added on every branch, including DataFolder and EntityPath,
            // which carry none, so GetFilePath's Combine joins the filename without adding a
            // separator.
            return folder + "/";
        }

        /// <summary>
        /// Example: id 12 gives ".../M/D/12", the folder GetDataIdFolder returns for IdPayload
        /// categories.
        /// </summary>
        public string GetPPFFolder(int ppfId)
        {
            return PathHelpers.Combine(DataFolder, ppfId.ToString());
        }
    }
}
