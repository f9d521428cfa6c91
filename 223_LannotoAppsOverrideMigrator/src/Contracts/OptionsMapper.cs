/*
 * Migrates legacy override settings into one options type's saved option file. The constructor
 * reads the type's public property names, works out the .altj path in the profile's options
 * folder, and preloads values already saved there. For the retention cleanup options it also
 * converts the old retention override file. Map renames each legacy key through TryGetOptionKey
 * and stores it through TryAddOption, where the first value stored for a property wins. Save then
 * writes every collected value, preloaded ones included, back to the same path.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Apps.OverrideMigrator.Contracts
{
    class OptionsMapper
    {

        private readonly IOptions option;

        /// <summary>
        /// The default ordinal comparer is used, so a renamed key is accepted only when it matches
        /// a property name exactly, case included.
        /// </summary>
        private readonly Dictionary<string, PropertyInfo> optionProperties;

        private readonly string optionTypeName;

        private readonly IProfilePathProvider profilePathProvider;

        private readonly string optionPath;

        private const string backupParallelismName = "BackupDegreeOfParallelism";

        private const string backupBufferName = "BackupBufferDegreeOfParallelism";

        private const string restoreParallelismName = "RestoreDegreeOfParallelism";

        private const string restoreBufferName = "RestoreBufferDegreeOfParallelism";

        /// <summary>
        /// Maps a property name to the value to serialize. That value is a JToken, or for
        /// RunRetentionLocations a string array or null. Entries are never replaced and are removed
        /// only in the block timeout conflict.
        /// </summary>
        private readonly Dictionary<string, object> mappedOptions = new();

        private readonly List<string> matched = new();

        /// <summary>
        /// True when BlockTimeout was added during Map rather than preloaded; only then does a
        /// second legacy timeout key count as a conflict.
        /// </summary>
        private bool blockTimeoutFromOverride;


        public OptionsMapper(IOptions option, IProfileFolderProvider profileFolderProvider)
        {
            this.option = option;
            this.optionTypeName = this.option.GetType().Name;
            this.optionProperties = this.option.GetType()
                            .GetProperties()
                            .ToDictionary(x => x.Name, x => x);

            this.profilePathProvider = new ProfilePathProvider(profileFolderProvider.ProfileFolderParent);
            this.optionPath = Path.Combine(this.profilePathProvider.OptionsFolder, $"{optionTypeName}.altj");

            // A folder created here cannot yet hold a saved file, so loading is attempted only
            // when the folder already existed.
            if (!Directory.Exists(this.profilePathProvider.OptionsFolder))
            {
                Directory.CreateDirectory(this.profilePathProvider.OptionsFolder);
            }
            else
            {
                this.TryLoadOption();
            }

            if (optionTypeName == "RetentionCleanupControllerOptions")
            {
                var retentionPath = Path.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.RetentionOverride);
                if (Base.IO.FileOp.Exists(retentionPath))
                {
                    Tracer.Debug($"Found reference to old Retention Override. Converting to new format");
                    string[] lines;
                    try
                    {
                        lines = File.ReadAllLines(retentionPath);
                        // An empty file is treated like a failed read: both give null.
                        lines = lines.Any() ? lines : null;
                    }
                    catch
                    {
                        lines = null;
                    }


                    Base.IO.FileOp.SafeMove(retentionPath, retentionPath + ".bkp", true);
                    // A RunRetentionLocations value from the saved option file is kept.
                    if (!mappedOptions.ContainsKey("RunRetentionLocations"))
                    {
                        // This is added directly, without the property-name check that
                        // TryAddOption applies.
                        mappedOptions.Add("RunRetentionLocations", lines);
                    }
                }
            }
        }

        /// <summary>
        /// Keys that TryGetOptionKey handles itself return false and are skipped here. The returned
        /// list is the instance's own matched list, so further calls keep adding to it.
        /// </summary>
        public List<string> Map(JObject options)
        {
            foreach (KeyValuePair<string, JToken> optionItem in options)
            {
                if (this.TryGetOptionKey(optionItem, out var optionKey))
                {
                    if (optionItem.Key != optionKey)
                    {
                        Tracer.Debug($"Mapped option to new format {optionItem.Key} ---> {optionKey}");
                    }

                    if (!this.TryAddOption(optionKey, optionItem))
                    {
                        Tracer.Debug($"Option {optionKey} could not be matched with {this.optionTypeName}. Continuing matching.");
                    }

                }
            }

            return this.matched;
        }

        /// <summary>
        /// Returns true only when a new entry is stored. The original key goes into matched only
        /// when the property exists, a value is already mapped and addMatch is true. For example,
        /// if the saved file holds BlockTimeout, an override DedupRestoreBlockTimeout lands in the
        /// else branch and is recorded.
        /// </summary>
        private bool TryAddOption(string optionKey, KeyValuePair<string, JToken> optionItem, bool addMatch = true)
        {
            if (this.optionProperties.ContainsKey(optionKey))
            {
                Tracer.Info($"Matched override option {optionKey} with {this.optionTypeName} set");
                if (!this.mappedOptions.ContainsKey(optionKey))
                {
                    this.mappedOptions.Add(optionKey, optionItem.Value);
                    return true;
                }
                else if (addMatch)
                {
                    this.matched.Add(optionItem.Key);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true with the possibly renamed key. Returns false with null when it has already
        /// handled the key. Exact legacy names are tested before the generic Dedup prefix so they
        /// get their own targets. For example, DedupMaxFailedAosConnectionAttempts becomes
        /// MaxFailedConnectionAttempts, not MaxFailedAosConnectionAttempts.
        /// </summary>
        private bool TryGetOptionKey(KeyValuePair<string, JToken> optionItem, out string optionKey)
        {
            optionKey = optionItem.Key;
            // Both old timeouts merge into BlockTimeout. Whichever arrives second finds the key
            // already mapped, so neither value is migrated, and neither old name is reported in
            // matched. A BlockTimeout loaded from the saved file is kept.
            if (optionItem.Key == "DedupRestoreBlockTimeout" || optionItem.Key == "DedupSecondaryBlockTimeout")
            {
                optionKey = "BlockTimeout";
                if (this.blockTimeoutFromOverride && this.mappedOptions.ContainsKey(optionKey))
                {
                    Tracer.Warn("DedupRestoreBlockTimeout and DedupSecondaryBlockTimeout are both set. Skipping both option as it has been merged into a single option. Requires manual migration", optionItem);

                    this.matched.Remove("DedupRestoreBlockTimeout");
                    this.matched.Remove("DedupSecondaryBlockTimeout");
                    this.mappedOptions.Remove(optionKey);
                    optionKey = null;
                    return false;
                }
                // This stays false when BlockTimeout was preloaded. Both legacy keys then reach
                // TryAddOption, find the key mapped and are added to matched.
                this.blockTimeoutFromOverride = !this.mappedOptions.ContainsKey(optionKey);
            }
            else if (optionItem.Key == "RetentionTime")
            {

                optionKey = "DefaultElapsedTime";
            }
            else if (optionItem.Key == "DedupSecondaryBackupInitTimeout")
            {

                optionKey = "SecondaryMainOperationInitTimeout";
            }
            else if (optionItem.Key == "DedupMaxConsecutiveFailedAosConnectionAttempts")
            {

                optionKey = "MaxConsecutiveFailedConnectionAttempts";
            }
            else if (optionItem.Key == "DedupMaxFailedAosConnectionAttempts")
            {

                optionKey = "MaxFailedConnectionAttempts";
            }

            else if (optionItem.Key.StartsWith("Dedup"))
            {
                // Replace strips every occurrence of the word, not only the leading one; the same
                // holds for the two prefix branches below.
                optionKey = optionKey.Replace("Dedup", "");
            }

            else if (optionItem.Key == "V7MigrateTimeout")
            {
                optionKey = "WaitForSeedImportTimeout";

            }

            else if (optionKey.StartsWith("Replication"))
            {
                optionKey = optionKey.Replace("Replication", "");
            }

            else if (optionItem.Key.StartsWith("Vss"))
            {
                optionKey = optionKey.Replace("Vss", "");
            }
            else if (optionItem.Key == "DegreeOfParallelism" && this.optionTypeName == "TubeOptions")
            {
                Tracer.Info($"Matched override option {optionKey} with {this.optionTypeName} set");
                this.TryAddOption(OptionsMapper.backupParallelismName, optionItem);
                this.TryAddOption(OptionsMapper.restoreParallelismName, optionItem);
                this.matched.Add(optionItem.Key);
                optionKey = null;
                return false;
            }
            else if (optionItem.Key == "BufferDegreeOfParallelism" && this.optionTypeName == "TubeOptions")
            {
                Tracer.Info($"Matched override option {optionKey} with {this.optionTypeName} set");
                // With addMatch false, a target that is already mapped does not record the key a
                // second time.
                this.TryAddOption(OptionsMapper.backupBufferName, optionItem, false);
                this.TryAddOption(OptionsMapper.restoreBufferName, optionItem, false);
                this.matched.Add(optionItem.Key);
                optionKey = null;
                return false;
            }
            return true;
        }

        public void Save()
        {
            // When nothing is mapped, no file is written and any existing file stays as it is.
            if (!this.mappedOptions.Any())
            {
                Tracer.Debug($"{this.optionTypeName} has not matched any override options. Skipping creation of option...");
                return;
            }

            Tracer.Info($"Creating {this.optionTypeName}");

            // StreamWriter overwrites the file with one JSON object keyed by property name.
            using (TextWriter tw = new StreamWriter(this.optionPath))
            {
                var json = JsonConvert.SerializeObject(this.mappedOptions);

                tw.Write(json);
                tw.Flush();
            }
            Tracer.Info($"Created {this.optionTypeName}");
        }

        private bool TryLoadOption()
        {
            if (File.Exists(this.optionPath))
            {
                Tracer.Debug($"Existing {this.optionTypeName} found at {this.optionPath}");
                using (var sr = new StreamReader(this.optionPath))
                {
                    // A file whose root is not a JSON object makes this cast throw. Empty content
                    // deserializes to null and is reported as not loaded.
                    var loaded = (JObject)JsonConvert.DeserializeObject(sr.ReadToEnd());
                    if (loaded == null)
                    {
                        return false;
                    }

                    foreach (KeyValuePair<string, JToken> optionItem in loaded)
                    {
                        // Preloaded entries never reach matched. Saved names that are not
                        // properties of the type are dropped, so Save would write the file without
                        // them.
                        if (this.TryAddOption(optionItem.Key, optionItem, false))
                        {
                            Tracer.Debug($"{optionItem.Key} found from already existing option. This will be not matched if found in override file");
                        }
                    }
                    return true;
                }
            }
            else
            {

                Tracer.Debug($"No existing {this.optionTypeName} found");
                return false;
            }
        }
    }
}
