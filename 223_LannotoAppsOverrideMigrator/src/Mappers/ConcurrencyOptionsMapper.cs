/*
 * Turns legacy per-location parallelism overrides from the "ConcurrencyOptions" section into
 * ConcurrencyConfig entries, one per storage location. Only the eight known keys pass
 * TryGetValidKey. TryAddMatchEntry maps each key to a location and starts that location's entry
 * from the resolver's backup setting, or the default. It then overwrites either the buffer or the
 * main degree. Entries are keyed by the location's string form, so keys for one location share an
 * entry, and SaveCore writes them as a "Config" array instead of the base's flat object.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common.OptionSupport;
using Lannoto.Store.Ground.Providers.OptionSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lannoto.Apps.OverrideMigrator.Mappers
{
	class ConcurrencyOptionsMapper : BaseOptionsMapper<ConcurrencyConfigResolverOptions>
	{
		private const string BackupDegreeOfParallelism = "BackupDegreeOfParallelism";
		private const string BackupBufferDegreeOfParallelism = "BackupBufferDegreeOfParallelism";
		private const string RestoreDegreeOfParallelism = "RestoreDegreeOfParallelism";
		private const string RestoreBufferDegreeOfParallelism = "RestoreBufferDegreeOfParallelism";
		private const string S3DegreeOfParallelism = "S3DegreeOfParallelism";
		private const string S3BufferDegreeOfParallelism = "S3BufferDegreeOfParallelism";
		private const string AzureDegreeOfParallelism = "AzureDegreeOfParallelism";
		private const string AzureBufferDegreeOfParallelism = "AzureBufferDegreeOfParallelism";

		public const string MigrationKey = "ConcurrencyOptions";
		protected override string migrationKey => MigrationKey;

		/// <summary>
		/// Keys outside this set are left unmatched and reported by the migrator.
		/// </summary>
		private static readonly HashSet<string> ConcurrencyFields = new HashSet<string>()
		{
			BackupDegreeOfParallelism,
			BackupBufferDegreeOfParallelism,
			RestoreDegreeOfParallelism,
			RestoreBufferDegreeOfParallelism,
			S3DegreeOfParallelism,
			S3BufferDegreeOfParallelism,
			AzureDegreeOfParallelism,
			AzureBufferDegreeOfParallelism,
		};

		/// <summary>
		/// Used only to read the starting DegreeOfParallelism for a location that has no entry yet.
		/// </summary>
		private static readonly ConcurrencyConfigResolverOptions ConcurrencyOptionsResolver = new ConcurrencyConfigResolverOptions();

		public ConcurrencyOptionsMapper(IProfileFolderProvider profileFolderProvider) : base(profileFolderProvider)
		{
		}

		#region Interface implementation

		public override bool HasAmbiguousOptions(IEnumerable<string> mappedOptions)
		{
			return false;
		}

		protected override bool TryGetValidKey(KeyValuePair<string, JToken> overrideItem, out string overrideKey)
		{
			overrideKey = overrideItem.Key;
			return ShouldProcessOption(overrideItem);
		}

		protected override bool TryAddMatchEntry(string optionKey, KeyValuePair<string, JToken> optionItem, bool addMatch = true)
		{
			string key = optionItem.Key;
			// The token must convert to an int; if it cannot, the exception ends the run for this
			// profile.
			int value = optionItem.Value.Value<int>();

			var backupLocation = MapBackupLocation(key);

			ConcurrencyConfig mappedOption;
			// Example: S3DegreeOfParallelism = 4 and S3BufferDegreeOfParallelism = 2 give one S3
			// entry with degree 4 and buffer 2, in either arrival order.
			if (this.mappedOptions.TryGetValue(backupLocation.ToString(), out object obj))
			{
				mappedOption = (ConcurrencyConfig)obj;
			}
			else
			{
				var oldConfig = ConcurrencyOptionsResolver.Resolve(SessionType.Backup, backupLocation);
				if (oldConfig == null)
				{
					oldConfig = ConcurrencyConfig.Default;
				}

				mappedOption = new ConcurrencyConfig(
					oldConfig.DegreeOfParallelism,
					new StorageMedium[] { backupLocation.BackupLocationType.GetStorageMedium() }
				)
				{
					// The buffer degree stays 0 unless a Buffer key for the location is present.
					BufferDegreeOfParallelism = 0,
				};
				this.mappedOptions[backupLocation.ToString()] = mappedOption;
			}

			// Every Buffer key contains this substring and no other key in the set does.
			if (key.Contains("BufferDegreeOfParallelism"))
			{
				mappedOption.BufferDegreeOfParallelism = value;
			}
			else
			{
				mappedOption.DegreeOfParallelism = value;
			}

			// optionKey and addMatch are ignored; the original key is always recorded as matched.
			this.matched.Add(key);
			return true;
		}
		#endregion

		private bool ShouldProcessOption(KeyValuePair<string, JToken> overrideItem)
		{
			return ConcurrencyFields.Contains(overrideItem.Key);
		}

		/// <summary>
		/// Each group of keys yields a location whose ToString keys the entry and whose type
		/// supplies the storage medium; the default branch is not reached for keys that passed
		/// ShouldProcessOption.
		/// </summary>
		private static BackupLocation MapBackupLocation(string key)
		{
			switch (key)
			{
				case BackupDegreeOfParallelism:
				case BackupBufferDegreeOfParallelism:
				case RestoreDegreeOfParallelism:
				case RestoreBufferDegreeOfParallelism:
					return new DriveBackupLocation();
				case S3DegreeOfParallelism:
				case S3BufferDegreeOfParallelism:
					return new S3BackupLocation(BackupLocationType.S3StandardIA)
					{
						ServiceURL = "https://ec2.us-west.amazonaws.com",
					};
				case AzureDegreeOfParallelism:
				case AzureBufferDegreeOfParallelism:
					return new AzureBackupLocation(BackupLocationType.AzureArchive);
				default:
					return new DriveBackupLocation();
			}
		}

		protected override void SaveCore()
		{
			// Resulting shape: {"Config": [ ... ]}, each element serialized from one
			// ConcurrencyConfig.
			JObject newOptions = new JObject
			{ 
				["Config"] = new JArray()
			};
			foreach (var item in this.mappedOptions)
			{
				((JArray)newOptions["Config"]).Add(JObject.FromObject(item.Value));
			}
			using (var sw = new StreamWriter(this.optionPath))
			{
				sw.Write(newOptions);
			}
		}
	}
}
