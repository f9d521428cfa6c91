/*
 * Sorts stored backup-location object paths into file kinds by matching the filename, and
 * sometimes directory segments, against a fixed set of compiled regular expressions. Each TryParse
 * method checks one kind and, on success, builds a FileMetadata with a FileCategory and a payload.
 * Many also call TryParseEntity, which reads the segment after the last "/E/" directory, or
 * TryParsePPFIdFromPath, which reads the number after "/M/D/". TryParseUtcDateTime turns the
 * compact timestamps embedded in names into UTC values. TryParseEntityFile and TryParseAnyFile
 * chain these checks in a fixed order and stop at the first success, so that order decides the
 * category when patterns overlap. The class holds no mutable state; every regex is static readonly
 * and shared by all calls.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    /// <summary>
    /// Handles the parsing of path and filenames to identify the various BLS file types
    /// </summary>
    public static partial class BackupLocationPathParser
    {
        /// <summary>
        /// Captures exactly 32 hex characters at the very end of the path, with one optional
        /// trailing slash; that is the length Guid.TryParseExact with format "N" accepts, so
        /// "…/&lt;32 hex&gt;/" and "…/&lt;32 hex&gt;" both yield a realm id.
        /// </summary>
        private static readonly Regex _realmPathRegex = new Regex(@"([0-9abcdefABCDEF]{32})/?$", RegexOptions.Compiled);

        private static readonly Regex _realmHashFilenameRegex = new Regex(@"^H[0-9abcdefABCDEF]+\.altj$", RegexOptions.Compiled);

        /// <summary>
        /// Only tests that "/M/D/" occurs somewhere in the path; IsPPFHeaderFile and
        /// IsPPFMetadataFile use it as a directory guard on top of their filename checks.
        /// </summary>
        private static readonly Regex _dataDirectoryRegex = new Regex(@"/M/D/", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the run of digits right after "/M/D/", which must be followed by a slash or
        /// the end of the path, so "…/M/D/42/PH_7.ppfh" gives 42 while "…/M/D/42x/" does not match.
        /// </summary>
        private static readonly Regex _ppfPathRegex = new Regex(@"/M/D/([0-9]+)(/|$)", RegexOptions.Compiled);

        private static readonly Regex _ppfFilenameRegex = new Regex(@"^P_([0-9]+)\.ppf$", RegexOptions.Compiled);
        private static readonly Regex _ppfHeaderFilenameRegex = new Regex(@"^PH_([0-9]+)\.ppfh$", RegexOptions.Compiled);
        /// <summary>
        /// Two numeric groups: group 1 after "PM_" and group 2 after "_C"; only a match or no match
        /// is used by this class.
        /// </summary>
        private static readonly Regex _ppfMetadataFilenameRegex = new Regex(@"^PM_([0-9]+)_C([0-9]+)\.ppfm$", RegexOptions.Compiled);

        /// <summary>
        /// Group 1 is the single segment after "/E/", up to the next slash or the end; it cannot
        /// contain a slash.
        /// </summary>
        private static readonly Regex _entityPathRegex = new Regex(@"/E/([^/]+)(/|$)", RegexOptions.Compiled);
        /// <summary>
        /// Two or three underscore-free parts ending in ".altj"; groups 1 and 2 are the first two
        /// parts, group 3 wraps the optional third part with its leading underscore, and group 4
        /// holds it without. For "Default_h1_v9.altj" the groups are "Default", "h1" and "v9"; for
        /// "Default_h1.altj" group 4 is an empty string.
        /// </summary>
        private static readonly Regex _entityDetailsFilenameRegex = new Regex(@"^([^_]+)_([^_]+)(_([^_]+))?\.altj$", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is everything between "Cfg" and the first underscore and is later parsed as the
        /// timestamp; group 2 runs up to the first dot and is kept as a string.
        /// </summary>
        private static readonly Regex _vmConfigRegex = new Regex(@"^Cfg([^_]+)_([^\.]+)\.bin\.altc$", RegexOptions.Compiled);
        private static readonly Regex _mappingVersionRegex = new Regex(@"^Map_(M|I)_([0-9]{8}T[0-9]{6}Z)(\.altdb)(\.altc)$", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is a dot-free prefix and group 2 the timestamp. The rest must be either a chain
        /// of extensions ending in ".altc" (chain in group 4, ".altc" in group 6) or any chain of
        /// extensions with no ".altc" requirement (group 7). "notes&lt;ts&gt;.log.altc" fills group
        /// 4 with ".log"; "notes&lt;ts&gt;.log" fails the first branch and fills group 7 with
        /// ".log".
        /// </summary>
        private static readonly Regex _customFileRegex = new Regex(@"^([^\.]*)([0-9]{8}T[0-9]{6}Z)(((\.[^\.]+)*)(\.altc)$|((\.[^\.]+)*$))", RegexOptions.Compiled);
        private static readonly Regex _lastSuccessfulBackupFilenameRegex = new Regex(@"^LastSuccessful([0-9]{8}T[0-9]{6}Z)(\.altj)$", RegexOptions.Compiled);
        private static readonly Regex _lifespanFilenameRegex = new Regex(@"^Lifespan([0-9]{8}T[0-9]{6}Z)\.altdb\.altc$", RegexOptions.Compiled);
        private static readonly Regex _linkSoloFilenameRegex = new Regex(@"^LinkSolo([0-9]{8}T[0-9]{6}Z)\.altdb\.altc$", RegexOptions.Compiled);
        private static readonly Regex _linkMasterFilenameRegex = new Regex(@"^LinkMaster([0-9]{8}T[0-9]{6}Z)\.altdb\.altc$", RegexOptions.Compiled);
        private static readonly Regex _ppfStatisticsFilenameRegex = new Regex(@"^PPFStats([0-9]{8}T[0-9]{6}Z)\.bin$", RegexOptions.Compiled);
        /// <summary>
        /// Fixed legacy name with no timestamp; the newer form on the next pattern line carries a
        /// timestamp after "BLDB".
        /// </summary>
        private static readonly Regex _legacyBlacklistDbFilenameRegex = new Regex(@"^BLDB\.altdb\.altc$", RegexOptions.Compiled);
        private static readonly Regex _blacklistDbFilenameRegex = new Regex(@"^BLDB([0-9]{8}T[0-9]{6}Z)\.altdb\.altc$", RegexOptions.Compiled);
        /// <summary>
        /// Fixed legacy name without timestamp, paired with the timestamped form on the following
        /// line.
        /// </summary>
        private static readonly Regex _legacyHealthMonitorContinuationFilenameRegex = new Regex(@"^HealthMonitorContinuation\.altj$", RegexOptions.Compiled);
        private static readonly Regex _healthMonitorContinuationFilenameRegex = new Regex(@"^HealthMonitorContinuation([0-9]{8}T[0-9]{6}Z)\.altj$", RegexOptions.Compiled);
        private static readonly Regex _testConnectionFileRegex = new Regex(@"^TC_([0-9]{8}T[0-9]{6}Z)\.bin$", RegexOptions.Compiled);
        private static readonly Regex _cloudPPFMetadataFilenameRegex = new Regex(@"^PM_([0-9]{8}T[0-9]{6}Z)\.bin$", RegexOptions.Compiled);
        private static readonly Regex _retentionCutoffFileNameRegex = new Regex(@"^CleanupCutoff([0-9]{8}T[0-9]{6}Z)\.altj\.altc$", RegexOptions.Compiled);
        /// <summary>
        /// Captures everything after "Misc_" as group 1, which may be empty.
        /// </summary>
        private static readonly Regex _entityMiscFileNameRegex = new Regex(@"^Misc_(.*$)", RegexOptions.Compiled);

        #region Realm

        /// <summary>
        /// Looks only at the filename, so a hash file is recognised whatever directory it sits in.
        /// </summary>
        public static bool IsRealmHashFile(string path)
        {
            var filename = PathHelpers.GetFilename(path);
            var match = _realmHashFilenameRegex.Match(filename);
            return match.Success;
        }

        #endregion

        #region PPF

        /// <summary>
        /// int.TryParse rejects a digit run too large for int, so such a path returns false with
        /// value 0 even though the regex matched.
        /// </summary>
        public static bool TryParsePPFIdFromPath(string path, out int value)
        {
            Match match = _ppfPathRegex.Match(path);
            if (match.Success && int.TryParse(match.Groups[1].Value, out value))
            {
                return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// Same as the path variant but reads the number from a "P_&lt;digits&gt;.ppf" filename;
        /// the directory is not checked.
        /// </summary>
        public static bool TryParsePPFIdFromFilename(string path, out int value)
        {
            var filename = PathHelpers.GetFilename(path);

            Match match = _ppfFilenameRegex.Match(filename);
            if (match.Success && int.TryParse(match.Groups[1].Value, out value))
            {
                return true;
            }
            value = 0;
            return false;
        }

        public static bool TryParseRealmId(string path, out Guid value)
        {
            Match match = _realmPathRegex.Match(path);
            // Preset so a failed regex match still leaves a defined out value; Guid.TryParseExact
            // also sets Guid.Empty when it fails.
            value = Guid.Empty;
            return match.Success && Guid.TryParseExact(match.Groups[1].Value, "N", out value);
        }

        public static bool IsPPFHeaderFile(string path)
        {
            var filename = PathHelpers.GetFilename(path);
            // Both conditions must hold, so a "PH_<n>.ppfh" file outside an "/M/D/" directory is
            // not treated as a header file.
            return _dataDirectoryRegex.Match(path).Success && _ppfHeaderFilenameRegex.Match(filename).Success;
        }

        public static bool IsPPFMetadataFile(string path)
        {
            var filename = PathHelpers.GetFilename(path);
            return _dataDirectoryRegex.Match(path).Success && _ppfMetadataFilenameRegex.Match(filename).Success;
        }

        /// <summary>
        /// Wraps TryParsePPFIdFromFilename, so it inherits its filename-only check and its
        /// rejection of ids that overflow int.
        /// </summary>
        public static bool TryParsePPFFromFilename(string path, out FileMetadata fileMetadata)
        {
            if (TryParsePPFIdFromFilename(path, out var ppfId))
            {
                fileMetadata = new FileMetadata(FileCategory.PPF, new IdPayload(ppfId));
                return true;
            }
            fileMetadata = null;
            return false;
        }
        #endregion

        #region Entities

        public static bool TryParseEntity(string path, EntityIdentifier.EntityTypes entityType, out EntityIdentifier entity)
        {
            // Builds the string "/E/".
            var entityDir = $"{'/'}{"E"}{'/'}";
            // LastIndexOf picks the innermost "/E/" directory when the path has several, and the
            // substring starting there lets the regex read exactly that segment.
            int index = path.LastIndexOf(entityDir);
            // A path without an entity segment returns false before the switch, so the
            // NotSupportedException for an unhandled entity type is raised only when such a
            // segment exists.
            if (index >= 0 && _entityPathRegex.Match(path.Substring(index)) is Match match && match.Success)
            {
                switch (entityType)
                {
                    case EntityIdentifier.EntityTypes.VirtualMachine:
                        // The segment is split on underscores by the helper for each type; a VM
                        // segment needs three parts, physical and endpoint segments need two.
                        return TryParseVirtualMachineIdentifier(match.Groups[1].Value, out entity);
                    case EntityIdentifier.EntityTypes.PhysicalMachine:
                        return TryParsePhysicalMachineIdentifier(match.Groups[1].Value, out entity);
                    case EntityIdentifier.EntityTypes.EndPointMachine:
                        return TryParseEndPointMachineIdentifier(match.Groups[1].Value, out entity);
                    default:
                        throw new NotSupportedException($"Entity type {entityType} not supported");
                }
            }
            else
            {
                entity = null;
                return false;
            }
        }

        /// <summary>
        /// Parses the entity info from a file path.
        /// Some files includes the cutomer Id and virtual host id in the name.  If no customer is provided
        /// the Customer property will be null
        /// </summary>
        public static bool TryParseEntityFromFilename(string path, EntityIdentifier.EntityTypes entityType, out EntityIdentifier entity)
        {
            // Unlike TryParseEntity, this reads the entity from the filename, not from an "/E/"
            // directory.
            return TryParseEntityFromFilename(path, entityType, _entityDetailsFilenameRegex, out entity);
        }

        private static bool TryParseEntityFromFilename(string path, EntityIdentifier.EntityTypes entityType, Regex regex, out EntityIdentifier entity)
        {
            var filename = PathHelpers.GetFilename(path);

            // The regex is a parameter so the same group layout (customer in group 1, second part
            // in group 2, optional third part in group 4) can serve other filename patterns.
            var match = regex.Match(filename);

            if (match.Success)
            {
                switch (entityType)
                {
                    case EntityIdentifier.EntityTypes.VirtualMachine:
                        // Group 4 is passed first and group 2 second; a two-part filename gives an
                        // empty string for group 4 rather than failing.
                        entity = new VirtualMachineIdentifier(match.Groups[4].Value, match.Groups[2].Value, ParseCustomerId(match.Groups[1].Value));
                        break;
                    case EntityIdentifier.EntityTypes.PhysicalMachine:
                        entity = new PhysicalMachineIdentifier(match.Groups[2].Value, ParseCustomerId(match.Groups[1].Value));
                        break;
                    case EntityIdentifier.EntityTypes.EndPointMachine:
                        entity = new EndPointMachineIdentifier(match.Groups[2].Value, ParseCustomerId(match.Groups[1].Value));
                        break;
                    default:
                        throw new NotSupportedException($"Entity type {entityType} not supported");
                }
                return true;
            }
            else
            {
                entity = null;
                return false;
            }
        }

        private static string ParseCustomerId(string customerId)
        {
            // Maps the literal "Default" to null; the comparison is ordinal and case-sensitive, so
            // "default" is kept as a customer id.
            return customerId != "Default" ? customerId : null;
        }

        private static bool TryParseVirtualMachineIdentifier(string src, out EntityIdentifier entity)
        {
            try
            {
                // For "Default_h1_v9" the parts are "Default", "h1" and "v9", giving a null
                // customer; parts past the third are ignored, and fewer than three make the
                // indexing throw, which the catch turns into false.
                string[] parts = src.Split(new[] { '_' });
                entity = new VirtualMachineIdentifier(parts[2], parts[1], ParseCustomerId(parts[0]));
                return true;
            }
            catch
            {
                entity = null;
                return false;
            }
        }

        private static bool TryParsePhysicalMachineIdentifier(string src, out EntityIdentifier entity)
        {
            try
            {
                // Needs at least two underscore-separated parts; with one part the indexing throws
                // and the method returns false with a null entity.
                string[] parts = src.Split(new[] { '_' });
                entity = new PhysicalMachineIdentifier(parts[1], ParseCustomerId(parts[0]));
                return true;
            }
            catch
            {
                entity = null;
                return false;
            }
        }

        private static bool TryParseEndPointMachineIdentifier(string src, out EntityIdentifier entity)
        {
            try
            {
                // Same two-part layout as the physical-machine case: customer first, then the id
                // passed to the constructor.
                string[] parts = src.Split(new[] { '_' });
                entity = new EndPointMachineIdentifier(parts[1], ParseCustomerId(parts[0]));
                return true;
            }
            catch
            {
                entity = null;
                return false;
            }
        }

        #endregion

        #region Mapping Files
        /// <summary>
        /// Category and timestamp both come from the filename, and the entity comes from the "/E/"
        /// directory in the path.
        /// </summary>
        public static bool TryParseMappingFileMetadata(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);

            var match = _mappingVersionRegex.Match(filename);

            // All four checks must succeed; && stops at the first failure. An unrecognised
            // category letter or a timestamp that is not a real calendar value (such as month 13)
            // rejects the file even though the regex matched.
            if (TryParseEntity(path, entityType, out EntityIdentifier entity) && match.Success && TryParseMappingFileCategory(match.Groups[1].Value, out FileCategory category) && TryParseUtcDateTime(match.Groups[2].Value, out DateTime timestamp))
            {
                fileMetadata = new FileMetadata(category, new EntityTimestampPayload(entity, timestamp));
                return true;
            }
            else
            {
                fileMetadata = null;
                return false;
            }
        }
        #endregion

        #region Misc files

        /// <summary>
        /// Interrogates the file name portion of a stored file path to extract information required to interpret the meaning of the record
        /// </summary>
        /// <param name="path">Full path to the file</param>
        /// <param name="entityType">Entity type of the parent entity for this file - required to parse entity information (VM/Endpoint etc)</param>
        /// <param name="fileMetadata">**out** FileMetadata instance if successfully parsed, otherwise null</param>
        public static bool TryParseCustomFileMetadata(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);

            // Run before the entity check so the match is ready for the combined condition below;
            // the match object itself has no side effects.
            var match = _customFileRegex.Match(filename);

            if (TryParseEntity(path, entityType, out EntityIdentifier entity) && match.Success && TryParseUtcDateTime(match.Groups[2].Value, out DateTime timestamp))
            {
                // Group 4 participates only when the ".altc" branch matched, and group 7 only when
                // the other branch did.
                if (match.Groups[4].Success || match.Groups[7].Success)
                {
                    var ext = match.Groups[4].Success ? match.Groups[4].Value : match.Groups[7].Value;
                    // The stored name drops the timestamp: "notes<ts>.log.altc" becomes
                    // "notes.log", and the timestamp goes into the Timestamp property. The third
                    // payload argument records whether the ".altc" branch matched.
                    var name = match.Groups[1].Value + ext;
                    fileMetadata = new FileMetadata(FileCategory.CustomFile, new EntityCustomPayload(entity, name, match.Groups[4].Success, true))
                    {
                        Timestamp = timestamp
                    };
                    return true;
                }
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseLastSuccessfulBackupFileMetadata(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);

            var match = _lastSuccessfulBackupFilenameRegex.Match(filename);

            // The timestamp is read from the filename, and the entity must come from an "/E/"
            // directory in the same path.
            if (TryParseEntity(path, entityType, out EntityIdentifier entity) && match.Success && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp))
            {
                fileMetadata = new FileMetadata(FileCategory.LastSuccessfulSnapshot, new EntityPayload(entity))
                {
                    Timestamp = timestamp
                };
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseLifespanFileMetadata(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);

            var match = _lifespanFilenameRegex.Match(filename);

            // Same structure as the last-successful check but with the lifespan name pattern and
            // the EntityLifespan category.
            if (TryParseEntity(path, entityType, out EntityIdentifier entity) && match.Success && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp))
            {
                fileMetadata = new FileMetadata(FileCategory.EntityLifespan, new EntityPayload(entity))
                {
                    Timestamp = timestamp
                };
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseEntityDetailsFile(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            // Relies only on the filename pattern; no "/E/" directory is required.
            if (TryParseEntityFromFilename(path, entityType, out EntityIdentifier entity))
            {
                fileMetadata = new FileMetadata(FileCategory.EntityDetailsFile, new EntityPayload(entity));
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseLinkSolo(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            string filename = PathHelpers.GetFilename(path);

            var match = _linkSoloFilenameRegex.Match(filename);
            // Four conditions: an entity directory, the name pattern, a valid timestamp and a PPF
            // id from an "/M/D/<n>" segment; the id and timestamp go into the payload rather than
            // the Timestamp property.
            if (TryParseEntity(path, entityType, out EntityIdentifier entity) && match.Success && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp) && TryParsePPFIdFromPath(path, out var ppfId))
            {
                fileMetadata = new FileMetadata(FileCategory.LinkSolo, new EntityIdTimestampPayload(entity, ppfId, timestamp));
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseLinkMaster(string path, out FileMetadata fileMetadata)
        {
            string filename = PathHelpers.GetFilename(path);

            var match = _linkMasterFilenameRegex.Match(filename);
            // No entity is involved; the PPF id must still come from the "/M/D/<n>" directory.
            if (match.Success && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp) && TryParsePPFIdFromPath(path, out var ppfId))
            {
                fileMetadata = new FileMetadata(FileCategory.LinkMaster, new IdPayload(ppfId))
                {
                    Timestamp = timestamp
                };
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParsePPFStatisticsFileMetadata(string path, out FileMetadata fileMetadata)
        {
            string filename = PathHelpers.GetFilename(path);
            var match = _ppfStatisticsFilenameRegex.Match(filename);
            if (match.Success && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp))
            {
                // Carries no id or entity; the timestamp is the only data taken from the name.
                fileMetadata = new FileMetadata(FileCategory.PpfStatisticsFile, new EmptyPayload())
                {
                    Timestamp = timestamp
                };
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseCloudPPFMetadata(string path, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);
            var match = _cloudPPFMetadataFilenameRegex.Match(filename);
            // Unlike TryParsePPFFromFilename, the PPF id here comes from the directory and the
            // timestamp from the filename.
            if (match.Success && TryParsePPFIdFromPath(path, out var ppfId) && TryParseUtcDateTime(match.Groups[1].Value, out var timestamp))
            {
                fileMetadata = new FileMetadata(FileCategory.CloudPPFMetadata, new IdPayload(ppfId))
                {
                    Timestamp = timestamp
                };
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseBlacklistDbFileMetadata(string path, out FileMetadata fileMetadata)
        {
            string filename = PathHelpers.GetFilename(path);
            var match = _blacklistDbFilenameRegex.Match(filename);
            // Only the timestamped form is accepted here; the fixed legacy name is handled by the
            // next method.
            if (match.Success && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp))
            {
                fileMetadata = new FileMetadata(FileCategory.BlacklistDbFile, new EmptyPayload())
                {
                    Timestamp = timestamp
                };
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseLegacyBlacklistDbFileMetadata(string path, out FileMetadata fileMetadata)
        {
            string filename = PathHelpers.GetFilename(path);
            var match = _legacyBlacklistDbFilenameRegex.Match(filename);
            if (match.Success)
            {
                // The legacy name has no timestamp, so Timestamp is left unset.
                fileMetadata = new FileMetadata(FileCategory.LegacyBlacklistDbFile, new EmptyPayload());
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseHealthMonitorContinuationInfoFile(string path, out FileMetadata fileMetadata)
        {
            string filename = PathHelpers.GetFilename(path);
            var match = _healthMonitorContinuationFilenameRegex.Match(filename);
            // The number from the "/M/D/<n>" segment is read as backupSetId and stored as the
            // payload id.
            if (match.Success && TryParsePPFIdFromPath(path, out int backupSetId) && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp))
            {
                fileMetadata = new FileMetadata(FileCategory.HealthMonitorContinuationInfo, new IdPayload(backupSetId))
                {
                    Timestamp = timestamp
                };
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseLegacyHealthMonitorContinuationInfoFile(string path, out FileMetadata fileMetadata)
        {
            string filename = PathHelpers.GetFilename(path);
            var match = _legacyHealthMonitorContinuationFilenameRegex.Match(filename);
            if (match.Success)
            {
                // Like the legacy blacklist file, this carries no id and no timestamp.
                fileMetadata = new FileMetadata(FileCategory.LegacyHealthMonitorContinuationInfo, new EmptyPayload());
                return true;
            }
            fileMetadata = null;
            return false;
        }

        /// <summary>
        /// Interrogates the file name portion of a stored vm config file to extract information required to interpret the meaning of the record
        /// </summary>
        /// <param name="path">Full path to the file</param>
        /// <param name="entityType">Entity type of the parent entity for this file - required to parse entity information (VM/Endpoint etc)</param>
        /// <param name="fileMetadata">**out** FileMetadata instance if successfully parsed, otherwise null</param>
        public static bool TryParseVmConfigFileMetadata(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);

            var match = _vmConfigRegex.Match(filename);

            // Group 1 of the config pattern is the timestamp, so a name whose first part is not a
            // valid timestamp is rejected.
            if (TryParseEntity(path, entityType, out EntityIdentifier entity) && match.Success && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp))
            {
                // Group 2 is kept as text and passed, together with the entity and the timestamp,
                // to CfgIdPayload.
                fileMetadata = new FileMetadata(FileCategory.VmConfigurationFile, new CfgIdPayload(entity, match.Groups[2].Value, timestamp));
                return true;
            }
            fileMetadata = null;
            return false;
        }

        /// <summary>
        /// Miscellaneous file
        /// </summary>
        public static bool TryParseEntityMiscFile(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);

            var match = _entityMiscFileNameRegex.Match(filename);

            if (TryParseEntity(path, entityType, out EntityIdentifier entity) && match.Success)
            {
                // Passes false where the custom-file parser passes whether its ".altc" branch
                // matched.
                fileMetadata = new FileMetadata(FileCategory.MiscFile, new EntityCustomPayload(entity, match.Groups[1].Value, false, true));
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseRetentionCleanupCutoffFile(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            var filename = PathHelpers.GetFilename(path);

            var match = _retentionCutoffFileNameRegex.Match(filename);

            // Requires an entity directory and an "/M/D/<n>" segment in the same path, plus a
            // valid timestamp in the name.
            if (TryParseEntity(path, entityType, out EntityIdentifier entity) && match.Success && TryParseUtcDateTime(match.Groups[1].Value, out DateTime timestamp) && TryParsePPFIdFromPath(path, out var ppfId))
            {
                fileMetadata = new FileMetadata(FileCategory.RetentionCleanupCutoffFile, new EntityIdPayload(entity, ppfId))
                {
                    Timestamp = timestamp
                };
                return true;
            }
            fileMetadata = null;
            return false;
        }

        public static bool TryParseEntityFile(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            // First success wins, and each failed attempt leaves fileMetadata null, so a full miss
            // returns false with null. The custom-file parser comes last because its pattern also
            // accepts names like "LastSuccessful<ts>.altj" or "Map_M_<ts>.altdb.altc"; placing it
            // earlier would file those as custom files.
            return TryParseLastSuccessfulBackupFileMetadata(path, entityType, out fileMetadata)
                || TryParseMappingFileMetadata(path, entityType, out fileMetadata)
                || TryParseLifespanFileMetadata(path, entityType, out fileMetadata)
                || TryParseVmConfigFileMetadata(path, entityType, out fileMetadata)
                || TryParseRetentionCleanupCutoffFile(path, entityType, out fileMetadata)
                || TryParseEntityMiscFile(path, entityType, out fileMetadata)
                || TryParseCustomFileMetadata(path, entityType, out fileMetadata);
        }

        public static bool TryParseEntityFile(IObjectInfoGroup objectInfoGroup, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            // Parses the group's Key as the path and attaches the group only on success; on
            // failure fileMetadata is already null.
            if (TryParseEntityFile(objectInfoGroup.Key, entityType, out fileMetadata))
            {
                fileMetadata.ObjectInfoGroup = objectInfoGroup;
                return true;
            }
            return false;
        }

        public static bool TryParseAnyFile(string path, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            // Broader than TryParseEntityFile: it also covers PPF, link, statistics, blacklist and
            // health-monitor files that need no entity. Order again settles overlaps, with the
            // misc and custom parsers last. TryParsePPFFromFilename matches any "P_<n>.ppf" name
            // in any directory.
            return TryParseMappingFileMetadata(path, entityType, out fileMetadata)
                || TryParseVmConfigFileMetadata(path, entityType, out fileMetadata)
                || TryParseLifespanFileMetadata(path, entityType, out fileMetadata)
                || TryParseLinkSolo(path, entityType, out fileMetadata)
                || TryParseLastSuccessfulBackupFileMetadata(path, entityType, out fileMetadata)
                || TryParseCloudPPFMetadata(path, out fileMetadata)
                || TryParseLinkMaster(path, out fileMetadata)
                || TryParsePPFFromFilename(path, out fileMetadata)
                || TryParsePPFStatisticsFileMetadata(path, out fileMetadata)
                || TryParseRetentionCleanupCutoffFile(path, entityType, out fileMetadata)
                || TryParseEntityDetailsFile(path, entityType, out fileMetadata)
                || TryParseBlacklistDbFileMetadata(path, out fileMetadata)
                || TryParseLegacyBlacklistDbFileMetadata(path, out fileMetadata)
                || TryParseHealthMonitorContinuationInfoFile(path, out fileMetadata)
                || TryParseLegacyHealthMonitorContinuationInfoFile(path, out fileMetadata)
                || TryParseEntityMiscFile(path, entityType, out fileMetadata)
                || TryParseCustomFileMetadata(path, entityType, out fileMetadata);
        }

        public static bool TryParseAnyFile(IObjectInfoGroup objectInfoGroup, EntityIdentifier.EntityTypes entityType, out FileMetadata fileMetadata)
        {
            // Same attach-on-success pattern as the entity-file overload.
            if (TryParseAnyFile(objectInfoGroup.Key, entityType, out fileMetadata))
            {
                fileMetadata.ObjectInfoGroup = objectInfoGroup;
                return true;
            }
            return false;
        }

        public static bool TryParseTestConnectionFile(string path, out DateTime creationTimeUtc)
        {
            string filename = PathHelpers.GetFilename(path);
            var match = _testConnectionFileRegex.Match(filename);
            // Returns DateTime.MinValue on failure so callers can tell a parsed time from no time.
            if (match.Success && TryParseUtcDateTime(match.Groups[1].Value, out var timestamp))
            {
                creationTimeUtc = timestamp;
                return true;
            }
            creationTimeUtc = DateTime.MinValue;
            return false;
        }
        #endregion

        /// <summary>
        /// The regexes only check the shape "&lt;8 digits&gt;T&lt;6 digits&gt;Z". This exact parse
        /// also rejects impossible values, and since the "K" specifier accepts the trailing "Z",
        /// AdjustToUniversal returns a value with DateTimeKind.Utc.
        /// </summary>
        public static bool TryParseUtcDateTime(string src, out DateTime value)
        {
            return DateTime.TryParseExact(
                src,
                "yyyyMMdd'T'HHmmssK",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal,
                out value);
        }

    }
}
