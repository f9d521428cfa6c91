/*
 * Generic mapper for the "DedupOverride" section, built once per options type so that one legacy
 * file feeds many options files. TryGetValidKey translates legacy key names to current property
 * names before the base class checks them against TOptions. Every instance reads the same section,
 * so HasAmbiguousOptions flags keys that an earlier mapper also consumed. For the retention
 * options type, the constructor also imports the separate legacy retention override file.
 */
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts.OptionSupport;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lannoto.Apps.OverrideMigrator.Mappers
{
	class DedupOverrideOptionsMapper<TOptions> : BaseOptionsMapper<TOptions>
		where TOptions : class, IOptions
	{
		private const string PrevDegreeOfParallelism = "DegreeOfParallelism";
		private const string PrevBufferDegreeOfParallelism = "BufferDegreeOfParallelism";
		private const string backupParallelismName = "BackupDegreeOfParallelism";
		private const string backupBufferName = "BackupBufferDegreeOfParallelism";
		private const string restoreParallelismName = "RestoreDegreeOfParallelism";
		private const string restoreBufferName = "RestoreBufferDegreeOfParallelism";

		public const string MigrationKey = "DedupOverride";
		protected override string migrationKey => MigrationKey;
		/// <summary>
		/// Keys that several mappers may consume without counting as ambiguous.
		/// </summary>
		public static IEnumerable<string> ExcludedAmbiguousOptions = new[] { "DedupEndSecondaryBackupTimeout", "DegreeOfParallelism", "BufferDegreeOfParallelism" };

		public DedupOverrideOptionsMapper(IProfileFolderProvider profileFolderProvider) : base(profileFolderProvider)
		{
			// The base constructor has already run, so optionName is set here.
			if (this.optionName == "RetentionCleanupControllerOptions")
			{
				var retentionOverrideFilePath = Path.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.RetentionOverride);
				if (FileOp.Exists(retentionOverrideFilePath))
				{
					Tracer.Debug("Found reference to old Retention Override. Converting to new format", this);
					string[] retentionLocations;
					try
					{
						retentionLocations = File.ReadAllLines(retentionOverrideFilePath);
						// An empty file, like a read failure, becomes a JSON null value for
						// RunRetentionLocations.
						retentionLocations = !retentionLocations.Any() ? null : retentionLocations;
					}
					catch
					{
						retentionLocations = null;
					}

					// The old file is renamed to .bkp whether or not the new entry matches a
					// property.
					FileOp.SafeMove(retentionOverrideFilePath, $"{retentionOverrideFilePath}.bkp", true);

					string migrationKey = "RunRetentionLocations";
					JToken retentionToken = retentionLocations == null ? JValue.CreateNull() : JToken.FromObject(retentionLocations);
					// Adds RunRetentionLocations to matched and mappedOptions before Map runs, if
					// TOptions has that property.
					this.TryAddMatchEntry(migrationKey, new KeyValuePair<string, JToken>(migrationKey, retentionToken));
				}
			}
		}

		#region Interface implementation
		protected override bool TryGetValidKey(KeyValuePair<string, JToken> overrideItem, out string overrideKey)
		{
			overrideKey = overrideItem.Key;
			// Both timeouts merge into BlockTimeout. Example: with both set, the first maps to
			// BlockTimeout; the second finds it already mapped and removes both keys and the
			// value, so neither is migrated and both show as unmatched.
			if (overrideItem.Key == "DedupRestoreBlockTimeout" || overrideItem.Key == "DedupSecondaryBlockTimeout")
			{
				overrideKey = "BlockTimeout";
				if (this.mappedOptions.ContainsKey(overrideKey))
				{
					Tracer.Warn($"DedupRestoreBlockTimeout and DedupSecondaryBlockTimeout are both set. Skipping both option as it has been merged into a single option. Requires manual migration", overrideItem, this);
					this.matched.Remove("DedupRestoreBlockTimeout");
					this.matched.Remove("DedupSecondaryBlockTimeout");
					this.mappedOptions.Remove(overrideKey);
					overrideKey = null;
					return false;
				}
			}
			else if (overrideItem.Key == "RetentionTime")
			{
				overrideKey = "DefaultElapsedTime";
			}
			else if (overrideItem.Key == "DedupSecondaryBackupInitTimeout")
			{
				overrideKey = "SecondaryMainOperationInitTimeout";
			}
			else if (overrideItem.Key == "DedupMaxConsecutiveFailedAosConnectionAttempts")
			{
				overrideKey = "MaxConsecutiveFailedConnectionAttempts";
			}
			else if (overrideItem.Key == "DedupMaxFailedAosConnectionAttempts")
			{
				overrideKey = "MaxFailedConnectionAttempts";
			}
			else if (overrideItem.Key.StartsWith("Dedup"))
			{
				// Exact names are tested before this prefix rule, so
				// DedupMaxFailedAosConnectionAttempts becomes MaxFailedConnectionAttempts, not
				// MaxFailedAosConnectionAttempts; Replace removes every occurrence, not just the
				// prefix.
				overrideKey = overrideKey.Replace("Dedup", "");
			}
			else if (overrideItem.Key == "V7MigrateTimeout")
			{
				overrideKey = "WaitForSeedImportTimeout";
			}
			else if (overrideKey.StartsWith("Replication"))
			{
				overrideKey = overrideKey.Replace("Replication", "");
			}
			else if (overrideItem.Key.StartsWith("Vss"))
			{
				overrideKey = overrideKey.Replace("Vss", "");
			}
			else if (overrideItem.Key == PrevDegreeOfParallelism && this.optionName == "TubeOptions")
			{
				Tracer.Info($"Matched override option {overrideKey} with {this.optionName} set", this);

				TryAddMatchEntry(backupParallelismName, overrideItem, true);
				TryAddMatchEntry(restoreParallelismName, overrideItem, true);
				overrideKey = null;
				return false;
			}
			else if (overrideItem.Key == PrevBufferDegreeOfParallelism && this.optionName == "TubeOptions")
			{
				Tracer.Info($"Matched override option {overrideKey} with {this.optionName} set", this);

				// With addMatch false, the value is stored under both names but
				// BufferDegreeOfParallelism is not recorded in matched.
				TryAddMatchEntry(backupBufferName, overrideItem, false);
				TryAddMatchEntry(restoreBufferName, overrideItem, false);
				overrideKey = null;
				return false;
			}
			return true;
		}

		public override bool HasAmbiguousOptions(IEnumerable<string> mappedOptions)
		{
			// Example: if two options types both have DefaultElapsedTime, both mappers consume
			// RetentionTime; the second finds it in the intersection and returns true, which stops
			// the migration.
			var ambiguousOptions = mappedOptions.Intersect(this.matched).Except(ExcludedAmbiguousOptions);
			if (ambiguousOptions.Any())
			{
				Tracer.Warn("Ambiguous options were found", ambiguousOptions, this);
				return true;
			}
			return false;
		}
		#endregion
	}
}
