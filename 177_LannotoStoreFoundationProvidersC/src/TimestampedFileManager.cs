using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Providers.Common.Timestamping;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.Common
{
    /// <summary>
    /// Settles the versions of timestamped files: a new version when one is written, and the
    /// newest version at the backup location when one is read. The version is part of the file's
    /// name there (see TimestampedFilenameProvider).
    /// </summary>
    public class TimestampedFileManager
    {
        private const string StampFormat = "yyyyMMdd'T'HHmmssK";
        private static readonly DateTime Probe = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly IBackupLocationManager _backupLocationManager;
        private readonly IRealmPathProvider _realmPathProvider;

        public TimestampedFileManager(IBackupLocationManager backupLocationManager, IRealmPathProvider realmPathProvider)
        {
            _backupLocationManager = backupLocationManager;
            _realmPathProvider = realmPathProvider;
        }

        /// <summary>
        /// Stamps the file with the given version, or with the current time in whole seconds, the
        /// resolution the file name keeps.
        /// </summary>
        public void AssignTimestamp(FileMetadata fileMetadata, DateTime? timestamp = null)
        {
            fileMetadata.Timestamp = timestamp ?? TimeUtils.TruncatedUtcNow;
        }

        /// <summary>
        /// Returns the newest version of the file found at the backup location.
        /// </summary>
        public DateTime GetLastTimestamp(FileMetadata fileMetadata)
        {
            var probe = new FileMetadata(fileMetadata.Category, fileMetadata.Payload) { Timestamp = Probe };
            var probePath = _realmPathProvider.GetFilePath(probe);
            var stamp = Probe.ToString(StampFormat, CultureInfo.InvariantCulture);
            var probeName = Path.GetFileName(probePath);
            var at = probeName.LastIndexOf(stamp, StringComparison.Ordinal);
            var prefix = probeName.Substring(0, at);
            var suffix = probeName.Substring(at + stamp.Length);
            var folder = probePath.Substring(0, probePath.Length - probeName.Length);

            var versions = _backupLocationManager.ListFiles(folder)
                .Select(Path.GetFileName)
                .Where(name => name.Length == prefix.Length + stamp.Length + suffix.Length &&
                               name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                               name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(name => DateTime.TryParseExact(name.Substring(prefix.Length, stamp.Length), StampFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var version) ? version : (DateTime?)null)
                .Where(version => version.HasValue)
                .ToList();

            if (versions.Count == 0)
            {
                throw new TimestampedFileException($"No version of {fileMetadata} found at the backup location", TimestampedFileStatus.NotFound);
            }

            return DateTime.SpecifyKind(versions.Max().Value, DateTimeKind.Utc);
        }
    }
}
