/*
 * Recognises mapping database file names and turns them into file metadata. The entity is parsed
 * from the whole path, while the category and UTC timestamp come from the file name alone.
 */
using System.Text.RegularExpressions;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers
{
    public static class LocalFolderPathParser
    {
        private static readonly Regex _mappingVersionRegex = new Regex(@"^Map_(M|I)_([0-9]{8}T[0-9]{6}Z)(\.altdb)(\.altc)?$", RegexOptions.Compiled);

        public static bool TryParseMappingFileMetadata(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);

            var versionMatch = _mappingVersionRegex.Match(filename);

            EntityIdentifier entityId;
            FileCategory fileCategory;
            // All four parses must succeed; if any fails, fileMetadata is null and false is
            // returned.
            if (BackupLocationPathParser.TryParseEntity(path, entityType, out entityId) &&
                versionMatch.Success &&
                BackupLocationPathParser.TryParseMappingFileCategory(versionMatch.Groups[1].Value, out fileCategory) &&
                BackupLocationPathParser.TryParseUtcDateTime(versionMatch.Groups[2].Value, out var timestamp))
            {
                fileMetadata = new FileMetadata(fileCategory, new EntityTimestampPayload(entityId, timestamp));
                return true;
            }

            fileMetadata = null;
            return false;
        }
        
    }
}
