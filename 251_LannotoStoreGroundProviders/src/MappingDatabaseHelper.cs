/*
 * Rebuilds an entity's mapping database at one requested version from a compressed milestone file
 * and the compressed interim files that follow it. FullyMergeMappingDatabase cuts the list of file
 * details down to the newest milestone and the interims after it, up to the requested version, and
 * checks that each file exists. A lone milestone is copied or decompressed to the output;
 * otherwise the chain goes to MergeFollowingInterimsIntoMapping. That method decompresses the
 * milestone into a temp folder and merges each interim into it in order, checking that the
 * versions chain. It then writes the final version into the database and compresses or moves the
 * result to the output path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Compression;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Ground.Providers
{
    public static class MappingDatabaseHelper
    {
        /// <summary>
        /// Passed to every Tracer call as the source type of the message.
        /// </summary>
        private static readonly Type _type = typeof (MappingDatabaseHelper);

        /// <summary>
        /// Pairs a version timestamp with the full path of its compressed file.
        /// MergeFollowingInterimsIntoMapping expects a list of these with the milestone first.
        /// </summary>
        public class MappingVersionAndPath
        {
            public MappingVersionAndPath(DateTime version, string compressedPath)
            {
                Version = version;
                CompressedPath = compressedPath;
            }

            public DateTime Version { get; }

            public string CompressedPath { get; }

            /// <summary>
            /// Formats the version with seven fractional digits and its offset or kind suffix,
            /// followed by the path, for use in trace messages.
            /// </summary>
            public override string ToString()
            {
                return Version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK") + " " + CompressedPath;
            }
        }

        private static string GetFileName(bool isCompressed, FileMetadata metadata)
        {
            return isCompressed
                ? CompressedFilenameProvider.Instance.GetFileName(metadata)
                : UncompressedFilenameProvider.Instance.GetFileName(metadata);
        }

        /// <summary>
        /// The category marks milestones (EntityMappings) apart from interims (EntityInterims), and
        /// the payload carries the entity and version. The same inputs give the compressed source
        /// name when isCompressed is true and the temp working name when it is false.
        /// </summary>
        public static string GetMappingFileName(EntityIdentifier entity, DateTime version, bool isCompressed,
            bool isMilestone)
        {
            var metadata = new FileMetadata(isMilestone ? FileCategory.EntityMappings : FileCategory.EntityInterims,
                new EntityTimestampPayload(entity, version));
            return GetFileName(isCompressed, metadata);
        }

        /// <summary>
        /// Opens an existing file only, because FileMode.Open throws if the file is missing. The
        /// returned database is left open for the caller.
        /// </summary>
        public static IMappingDatabaseConnection OpenMappingDatabase(string path)
        {
            var mappingDatabase = new MappingDatabase(path);
            mappingDatabase.Open(FileMode.Open);
            return mappingDatabase;
        }

        /// <summary>
        /// The backward walks assume mappingFileDetails is sorted by ascending version. Example:
        /// [M1, I2, M3, I4, I5] requested at I4 becomes [M1, I2, M3, I4] after truncation, walks
        /// back to M3, and Skip leaves [M3, I4].
        /// </summary>
        public static void FullyMergeMappingDatabase(EntityIdentifier entity, DateTime version,
            string mappingsDirectory,
            MappingFileDetails[] mappingFileDetails, string mappingFileOutputPath, string tempFolder, bool compress,
            CompressionAlgorithm compressionAlgorithm, int degreeOfParallelism, CancellationToken cancellationToken)
        {
            // Index of the newest entry whose version is not after the requested one. Everything
            // newer is dropped.
            var the_last = mappingFileDetails.Length - 1;
            while (the_last >= 0 && mappingFileDetails[the_last].Version > version)
                the_last--;
            // Truncates to the entries at or before the requested version; if none remain, the
            // length becomes zero and the milestone check below fails.
            Array.Resize(ref mappingFileDetails, the_last + 1);
            // Walks back to the newest milestone at or before the requested version. If no
            // milestone exists, the_last ends at -1 and an exception is thrown.
            while (the_last >= 0 && !mappingFileDetails[the_last].IsMilestone)
                the_last--;
            if (the_last < 0)
            {
                throw new Exception("Could not find milestone mapping file at or before requested version");
            }
            // Keeps the milestone and every interim after it in the truncated range.
            mappingFileDetails = mappingFileDetails.Skip(the_last).ToArray();

            // The requested version must match an entry exactly. A version that falls between two
            // files ends on an earlier entry and throws here.
            if (mappingFileDetails[mappingFileDetails.Length - 1].Version != version)
            {
                throw new Exception("Could not find mapping file for latest version");
            }

            // Every compressed file is checked before any decompression, so a missing file fails
            // before any output or temp file is written.
            foreach (var mappingFileDetail in mappingFileDetails)
            {
                var path = Path.Combine(mappingsDirectory, GetMappingFileName(entity, mappingFileDetail.Version, true,
                    mappingFileDetail.IsMilestone));
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("File not found: " + path);
                }
            }

            // One remaining entry means the requested version is itself a milestone, so no merge
            // is needed.
            if (mappingFileDetails.Length == 1)
            {
                var sourceFileName = GetMappingFileName(entity, mappingFileDetails[0].Version, true,
                    mappingFileDetails[0].IsMilestone);
                var sourcePath = Path.Combine(mappingsDirectory, sourceFileName);
                if (compress)
                {
                    // The source is already compressed, so a plain copy is enough. The copy is
                    // skipped when the output path string equals the source path, because copying
                    // a file onto itself would fail.
                    if (!mappingFileOutputPath.Equals(sourcePath))
                        File.Copy(sourcePath, mappingFileOutputPath, true);
                }
                else
                {
                    ChannelExpress.Decompress(sourcePath, mappingFileOutputPath, degreeOfParallelism,
                        compressionAlgorithm);
                }

                return;
            }

            var versionsAndPaths = mappingFileDetails.Select(x => new MappingVersionAndPath(x.Version,
                Path.Combine(mappingsDirectory,
                    GetMappingFileName(entity, x.Version, true, x.IsMilestone)))).ToList();

            // Passing false here means the merge below is called with boundary checking on.
            MergeFollowingInterimsIntoMapping(entity, mappingFileOutputPath, versionsAndPaths, tempFolder, false,
                degreeOfParallelism, compress, compressionAlgorithm, cancellationToken);
        }

        private static void MergeFollowingInterimsIntoMapping(EntityIdentifier entity, string mappingDbFinalPath,
            IList<MappingVersionAndPath> versionsAndPaths, string tempFolder, bool mergeSuppressCheckValidBoundaries,
            int degreeOfParallelism, bool compress, CompressionAlgorithm compressionAlgorithm,
            CancellationToken cancellationToken)
        {
            if (mappingDbFinalPath == null) throw new ArgumentNullException(nameof(mappingDbFinalPath));
            if (versionsAndPaths == null) throw new ArgumentNullException(nameof(versionsAndPaths));
            // A milestone plus at least one interim is required. The single-file case is handled
            // by the caller.
            if (versionsAndPaths.Count <= 1)
                throw new ArgumentException(
                    $"At least 2 versions and paths need to be supplied (got {versionsAndPaths.Count})",
                    nameof(versionsAndPaths));
            var firstVersionsAndPath = versionsAndPaths.First();

            Tracer.Info("Milestone: " + firstVersionsAndPath, _type, "MergeFollowingInterimsIntoMapping");
            // UTC is required because the version is compared for equality with the backup version
            // stored in the database.
            if (firstVersionsAndPath.Version.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException($"Milestone version expected to be UTC but was {firstVersionsAndPath.Version.Kind}");
            }
            // The working copy sits in tempFolder under the uncompressed milestone name, so the
            // compressed source is never modified.
            var mappingPath = Path.Combine(tempFolder,
                GetMappingFileName(entity, firstVersionsAndPath.Version, false, true));
            Tracer.Info("Decompressing " + firstVersionsAndPath.CompressedPath + " to " + mappingPath, _type,
                "MergeFollowingInterimsIntoMapping");
            ChannelExpress.Decompress(firstVersionsAndPath.CompressedPath, mappingPath, degreeOfParallelism,
                compressionAlgorithm);
            var mergingStopwatch = Stopwatch.StartNew();
            using (var mappingDatabase = new MappingDatabase(mappingPath))
            {
                mappingDatabase.Open(FileMode.Open);
                // The backup version stored inside the database must equal the version the file
                // name claims. It then tracks how far the merge has advanced.
                var mappingDatabaseBackupVersion = mappingDatabase.GetBackupVersion();
                if (mappingDatabaseBackupVersion != firstVersionsAndPath.Version)
                {
                    throw new InvalidOperationException("Milestone version mismatch. DB Version: " +
                                                        mappingDatabaseBackupVersion.ToString(
                                                            "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK"));
                }

                // Counts merged interims for progress and the final trace.
                uint i = 0;
                foreach (var versionsAndPath in versionsAndPaths.Skip(1))
                {
                    // Checked before each interim. On cancellation the partly merged working copy
                    // stays in tempFolder.
                    cancellationToken.ThrowIfCancellationRequested();
                    Tracer.Info($"Merging interim {i + 1} of {versionsAndPaths.Count - 1}: {versionsAndPath}", _type,
                        "MergeFollowingInterimsIntoMapping");
                    if (versionsAndPath.Version.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException($"Interim version expected to be UTC but was {versionsAndPath.Version.Kind}");
                    }
                    // Rejects an interim older than the current state. An equal version passes
                    // here and is caught by the previous-version check below.
                    if (versionsAndPath.Version < mappingDatabaseBackupVersion)
                        throw new ArgumentException("Sequence is not monotonic increasing");
                    var interimPath = Path.Combine(tempFolder,
                        GetMappingFileName(entity, versionsAndPath.Version, false, false));
                    ChannelExpress.Decompress(versionsAndPath.CompressedPath, interimPath, degreeOfParallelism,
                        compressionAlgorithm);
                    using (var interimDatabase = new InterimDatabase(interimPath))
                    {
                        interimDatabase.Open(FileMode.Open);
                        if (interimDatabase.GetBackupVersion() != versionsAndPath.Version)
                        {
                            throw new InvalidOperationException("Interim version mismatch. DB Version: " + interimDatabase.GetBackupVersion().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK"));
                        }
                        // The interim must start exactly where the mapping stands. Example: a
                        // milestone at T0 accepts an interim with previous version T0 and version
                        // T1, and the next interim must then have previous version T1. A gap or
                        // reordering throws.
                        if (!mappingDatabaseBackupVersion.Equals(interimDatabase.PrevVersionUtc))
                        {
                            throw new InvalidOperationException(
                                $"Previous version is {mappingDatabaseBackupVersion.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK")} while interim has previous version " +
                                $"{interimDatabase.PrevVersionUtc?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK")}");
                        }
                        // The second argument is true unless the caller asked to suppress the
                        // boundary check.
                        mappingDatabase.MergeInterimDatabase(interimDatabase,
                            !mergeSuppressCheckValidBoundaries);
                    }

                    Tracer.Info("Deleting interim", _type, "MergeFollowingInterimsIntoMapping");
                    // Deleted after the using block has disposed the interim database, so its file
                    // is released first.
                    File.Delete(interimPath);
                    // Advances the chain so that the next interim must name this version as its
                    // previous one.
                    mappingDatabaseBackupVersion = versionsAndPath.Version;
                    i++;
                }

                mergingStopwatch.Stop();
                Tracer.Info(
                    $"Merged {i} interims in {mergingStopwatch.Elapsed.FormatTimeSpanAsHumanReadable()}",
                    _type,
                    "MergeFollowingInterimsIntoMapping");
                // Writes the last merged interim's version into the database, so a later
                // GetBackupVersion returns the requested version.
                mappingDatabase.SetBackupVersion(mappingDatabaseBackupVersion);
            }

            if (compress)
            {
                Tracer.Trace("Compressing merged milestone", _type, "MergeFollowingInterimsIntoMapping");
                // Compresses the working copy straight to the final path and then removes the
                // uncompressed temp file.
                ChannelExpress.Compress(mappingPath, mappingDbFinalPath, degreeOfParallelism, compressionAlgorithm);
                Tracer.Trace("Deleting uncompressed milestone", _type, "MergeFollowingInterimsIntoMapping");
                File.Delete(mappingPath);
            }
            else
            {
                Tracer.Info("Moving uncompressed milestone", _type, "MergeFollowingInterimsIntoMapping");
                // The two-argument File.Move throws if mappingDbFinalPath already exists, unlike
                // the overwriting copy in the single-file case.
                File.Move(mappingPath, mappingDbFinalPath);
            }
        }
    }
}
