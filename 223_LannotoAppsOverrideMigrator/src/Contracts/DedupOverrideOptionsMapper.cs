/*
 * Translates keys from legacy Dedup override files into key names for the current options type,
 * building on BaseOptionsMapper. When the options type is RetentionCleanupControllerOptions, the
 * constructor reads an older, separately stored retention override file, turns it into a match
 * entry and moves the file aside. TryGetValidKey renames or strips the prefix of each legacy key.
 * For TubeOptions it splits the shared parallelism keys into separate backup and restore entries
 * itself. HasAmbiguousOptions then compares this mapper's matched keys with keys that were mapped
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Apps.OverrideMigrator.Mappers;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Ground.Base.Job.CleanupController;
using Newtonsoft.Json.Linq;

namespace Lannoto.Apps.OverrideMigrator.Contracts
{
    class DedupOverrideOptionsMapper<TOptions>: BaseOptionsMapper<TOptions> where TOptions : class, IOptions
    {
        public const string MigrationKey = "DedupOverride";
        private const string BackupParallelismName = "BackupDegreeOfParallelism";
        private const string BackupBufferName = "BackupBufferDegreeOfParallelism";
        private const string RestoreParallelismName = "RestoreDegreeOfParallelism";
        private const string RestoreBufferName = "RestoreBufferDegreeOfParallelism";


        protected override string migrationKey => MigrationKey;
        /// <summary>
        /// Keys listed here are never reported as ambiguous, even when both this mapper and another
        /// have matched them.
        /// </summary>
        public static IEnumerable<string> ExcludedAmbiguousOptions = new []
        {
            "DedupEndSecondaryBackupTimeout",
            "DegreeOfParallelism",
            "BufferDegreeOfParallelism"
        };
        public DedupOverrideOptionsMapper(IProfileFolderProvider profileFolderProvider) : base(profileFolderProvider)
        {
            // specifically for the retention options we need to deal with an override file that's stored in a different location
            if (optionName == nameof(RetentionCleanupControllerOptions))
            {
                var retentionFile = Path.Combine(profileFolderProvider.OverrideFolderParent,
                    FileAndFolderNames.RetentionOverride);
                if (FileOp.Exists(retentionFile))
                {
                    Tracer.Debug("Found reference to old Retention Override. Converting to new format");
                    string[] locations;
                    try
                    {
                        locations = File.ReadAllLines(retentionFile);
                        // An empty file becomes null, so the entry holds a JSON null instead of an
                        // empty array.
                        locations = locations.Any() ? locations : null;
                    }
                    catch
                    {
                        // A file that cannot be read is treated the same as an empty file.
                        locations = null;
                    }

                    // Moving the file to a .bkp name means the Exists check fails on later runs,
                    // so the conversion happens only once.
                    FileOp.SafeMove(retentionFile, retentionFile + ".bkp", true);
                    var key = "RunRetentionLocations";
                    // The key and the entry name are the same, so the locations are stored under
                    // RunRetentionLocations without any renaming.
                    TryAddMatchEntry(key, new KeyValuePair<string, JToken>(key, locations != null ? JToken.FromObject(locations) : JValue.CreateNull()));
                }
            }
        }

        protected override bool TryGetValidKey(KeyValuePair<string, JToken> overrideItem, out string overrideKey)
        {
            // This default applies when no branch below matches. The key then passes through
            // unchanged and the method returns true at the end.
            overrideKey = overrideItem.Key;
            // Regular options that just need to have a better name
            if (overrideItem.Key == "DedupRestoreBlockTimeout" || overrideItem.Key == "DedupSecondaryBlockTimeout")
            {
                overrideKey = "BlockTimeout";
                // check for dupes, we don't know how to deal with this and no one has reported it as an issue. Handling it is just a best guess
                if (mappedOptions.ContainsKey(overrideKey))
                {
                    Tracer.Warn("DedupRestoreBlockTimeout and DedupSecondaryBlockTimeout are both set. Skipping both option as it has been merged into a single option. Requires manual migration",overrideItem);
                    matched.Remove("DedupRestoreBlockTimeout");
                    matched.Remove("DedupSecondaryBlockTimeout");
                    mappedOptions.Remove(overrideKey);
                    overrideKey = null;
                    return false;
                }

                return true;
            }

            if (overrideItem.Key == "RetentionTime")
            {
                overrideKey = "DefaultElapsedTime";
                return true;
            }

            if (overrideItem.Key == "DedupSecondaryBackupInitTimeout")
            {
                overrideKey = "SecondaryMainOperationInitTimeout";
                return true;
            }            
            if (overrideItem.Key == "DedupMaxConsecutiveFailedAosConnectionAttempts")
            {
                overrideKey = "MaxConsecutiveFailedConnectionAttempts";
                return true;
            }
            if (overrideItem.Key == "DedupMaxFailedAosConnectionAttempts")
            {
                overrideKey = "MaxFailedConnectionAttempts";
                return true;
            }
            // This generic prefix strip must stay below the exact Dedup names, or they would be
            // stripped instead of renamed. Replace removes every occurrence of the text, so
            // "DedupFooTimeout" becomes "FooTimeout".
            if (overrideItem.Key.StartsWith("Dedup"))
            {
                overrideKey = overrideKey.Replace("Dedup", "");
                return true;
            }

            if (overrideItem.Key == "V7MigrateTimeout")
            {
                overrideKey = "WaitForSeedImportTimeout";
                return true;
            }

            // overrideKey still equals the original key here, because every branch above that
            // changes it also returns.
            if (overrideKey.StartsWith("Replication"))
            {
                overrideKey = overrideKey.Replace("Replication", "");
                return true;
            }

            if (overrideItem.Key.StartsWith("Vss"))
            {
                overrideKey = overrideKey.Replace("Vss", "");
                return true;
            }
            
            // special options that get changed based on configuration
            if (overrideItem.Key == "DegreeOfParallelism")
            {
                // split into separate backup and restore entries
                if (optionName == "TubeOptions")
                {
                    Tracer.Info($"Matched override option {overrideKey} with {optionName} set");
                    TryAddMatchEntry(BackupParallelismName, overrideItem);
                    TryAddMatchEntry(RestoreParallelismName, overrideItem);
                    overrideKey = null;
                    return false;
                }
            }

            // This follows the same split as DegreeOfParallelism, but uses the buffer names.
            if (overrideItem.Key == "BufferDegreeOfParallelism")
            {
                // split into separate backup and restore entries
                if (optionName == "TubeOptions")
                {
                    Tracer.Info($"Matched override option {overrideKey} with {optionName} set");
                    TryAddMatchEntry(BackupBufferName, overrideItem, false);
                    TryAddMatchEntry(RestoreBufferName, overrideItem, false);
                    overrideKey = null;
                    return false;
                }
            }




            return true;
        }

        /// <summary>
        /// The parameter hides the mappedOptions field. For example, if matched holds {A, B,
        /// DegreeOfParallelism} and the argument is {B, DegreeOfParallelism}, only B is reported,
        /// because the exclusion list removes DegreeOfParallelism.
        /// </summary>
        public override bool HasAmbiguousOptions(IEnumerable<string> mappedOptions)
        {
            var ambiguous = mappedOptions.Intersect(this.matched).Except(ExcludedAmbiguousOptions);
            if (ambiguous.Any())
            {
                Tracer.Warn("Ambiguous options were found",ambiguous);
                return true;
            }

            return false;
        }
    }
}
