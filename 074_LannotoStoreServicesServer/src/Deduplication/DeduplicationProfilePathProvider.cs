/*
 * Builds the file paths used to store deduplication tracking data under one base folder, plus
 * masked forms of some of them for trace messages. The details file sits directly in the base
 * folder. Each realm's block file sits in a TrackedBlocks subfolder and is named by the realm id.
 * Replacement files carry a _new or _old suffix before the extension.
 */
using System;
using System.IO;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Services.Server.Deduplication
{
    public class DeduplicationProfilePathProvider
    {
        private const String TrackedBlocksFolderName = "TrackedBlocks";
        private const String TrackedBlocksDetailsFileName = "TrackedBlocksDetails";
        /// <summary>
        /// A composite DateTime format: date digits, a literal T, time digits and a trailing Z. It
        /// names the file that holds failed details.
        /// </summary>
        private const String FailedTrackedBlocksDetailsFilePattern = "{0:yyyyMMdd'T'HHmmss}Z";
        internal const String FailedTrackedBlocksDetailsExtension = ".details_mappings.altj";
        internal const String SafeReplaceNewFilePattern = "{0}_new";
        internal const String SafeReplaceOldFilePattern = "{0}_old";

        /// <summary>
        /// Every path below is derived from this value on each call, so changing it redirects all
        /// later paths.
        /// </summary>
        internal String BasePath;

        private static readonly String RealmTrackedBlocksExtension = ".bin";
        private static readonly String TrackedBlocksDetailsExtension = ".altj";

        public DeduplicationProfilePathProvider(String basePath)
        {
            BasePath = basePath;
        }

        internal String GetTrackedBlocksDetailsFolderPath()
        {
            return BasePath;
        }

        private String GetTrackedBlocksDetailsPathNoExtension()
        {
            // With a base of C:\d this gives C:\d\TrackedBlocksDetails, with no suffix or
            // extension yet.
            return Path.Combine(GetTrackedBlocksDetailsFolderPath(), TrackedBlocksDetailsFileName);
        }

        internal String GetTrackedBlocksDetailsPath()
        {
            return GetTrackedBlocksDetailsPathNoExtension() + TrackedBlocksDetailsExtension;
        }

        internal String GetOldTrackedBlocksDetailsPath()
        {
            // The _old suffix goes before the extension, giving TrackedBlocksDetails_old.altj in
            // the base folder.
            return String.Format(SafeReplaceOldFilePattern, GetTrackedBlocksDetailsPathNoExtension()) + TrackedBlocksDetailsExtension;
        }

        internal String GetRealmTrackedBlocksFolder()
        {
            return Path.Combine(GetTrackedBlocksDetailsFolderPath(), TrackedBlocksFolderName);
        }

        internal String GetRealmTrackedBlocksFilePath(Guid realmId)
        {
            return GetRealmTrackedBlocksFilePathNoExtension(realmId) + RealmTrackedBlocksExtension;
        }

        private String GetRealmTrackedBlocksFilePathNoExtension(Guid realmId)
        {
            // The N format writes the Guid as 32 hex digits with no hyphens or braces.
            return Path.Combine(GetRealmTrackedBlocksFolder(), realmId.ToString("N"));
        }

        internal String GetNewRealmTrackedBlocksFilePath(Guid realmId)
        {
            // Gives <base>\TrackedBlocks\<realm>_new.bin, the name a replacement file is written
            // under before it is renamed.
            return String.Format(SafeReplaceNewFilePattern, GetRealmTrackedBlocksFilePathNoExtension(realmId)) + RealmTrackedBlocksExtension;
        }

        internal String GetFailedTrackedBlockDetailsPath(DateTime failedTime)
        {
            String formattedTime = String.Format(FailedTrackedBlocksDetailsFilePattern, failedTime);
            return Path.Combine(GetTrackedBlocksDetailsFolderPath(), formattedTime + FailedTrackedBlocksDetailsExtension);
        }

        private String GetMaskedTrackedBlocksDetailsFolderPath()
        {
            // Only the base folder is passed to PathMaskingUtilities, so the names appended after
            // it stay readable.
            return PathMaskingUtilities.MaskPath(BasePath);
        }

        private String GetMaskedRealmTrackedBlocksFolder()
        {
            return Path.Combine(GetMaskedTrackedBlocksDetailsFolderPath(), TrackedBlocksFolderName);
        }

        internal String GetMaskedRealmTrackedBlocksFilePath(Guid realmId)
        {
            const String extension = ".bin";
            // Repeats the .bin extension as a local constant. It must match
            // RealmTrackedBlocksExtension for the masked path to name the same file.
            return Path.Combine(GetMaskedRealmTrackedBlocksFolder(), realmId.ToString("N") + extension);
        }

        internal String GetMaskedNewRealmTrackedBlocksFilePath(Guid realmId)
        {
            // Masks the full new-file path relative to BasePath, instead of rebuilding it from the
            // masked folder.
            return PathMaskingUtilities.MaskPartialPath(GetNewRealmTrackedBlocksFilePath(realmId), BasePath);
        }
    }
}
