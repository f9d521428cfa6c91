/*
 * Shared base for mappers that turn legacy override entries into one options file per options
 * type. The constructor derives the target file from TOptions. If a parseable file already exists
 * there, Map and Save both do nothing, so existing options are not overwritten. Map takes the
 * section named by migrationKey and lets a subclass rename each key in TryGetValidKey. It keeps
 * only names that are public properties of TOptions, gathering original keys in matched and values
 * in mappedOptions, which Save writes out.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.PathBuilders;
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
using System.Runtime.Serialization;

namespace Lannoto.Apps.OverrideMigrator.Mappers
{
	abstract class BaseOptionsMapper<TOptions> : IMapper
		where TOptions : class, IOptions
	{
		/// <summary>
		/// Stands in for a missing section, so Map iterates nothing instead of failing.
		/// </summary>
		private static readonly JObject EmptyJObject = new JObject();
		/// <summary>
		/// Public properties of TOptions by name; a renamed key must equal one of these exactly
		/// (case-sensitive) to be migrated.
		/// </summary>
		private readonly Dictionary<string, System.Reflection.PropertyInfo> optionProperties;
		/// <summary>
		/// Target property name to override value, written by SaveCore; matched holds the original
		/// override keys instead, which the migrator uses for ambiguity and unmatched reports.
		/// </summary>
		protected readonly Dictionary<string, object> mappedOptions = new Dictionary<string, object>();
		protected readonly HashSet<string> matched = new HashSet<string>();
		private readonly IProfilePathProvider profilePathProvider;
		protected readonly string optionName;
		protected readonly bool optionFound;
		protected readonly string optionPath;

		protected abstract string migrationKey { get; }

		public BaseOptionsMapper(IProfileFolderProvider profileFolderProvider)
		{
			Type optionType = typeof(TOptions);
			DataContractAttribute dataContractAttribute = optionType.GetCustomAttribute<DataContractAttribute>();
			// The DataContract name takes priority over the CLR type name and also names the file,
			// e.g. a type without the attribute named TubeOptions gives TubeOptions.altj.
			this.optionName = dataContractAttribute?.Name ?? optionType.Name;
			this.optionProperties = optionType.GetProperties().ToDictionary(x => x.Name);
			this.profilePathProvider = new ProfilePathProvider(profileFolderProvider.ProfileFolderParent);
			this.optionPath = Path.Combine(this.profilePathProvider.OptionsFolder, this.optionName + ".altj");
			if (!Directory.Exists(this.profilePathProvider.OptionsFolder))
				Directory.CreateDirectory(this.profilePathProvider.OptionsFolder);
			else
				this.optionFound = this.TryLoadOption();
		}

		private bool TryLoadOption()
		{
			if (File.Exists(this.optionPath))
			{
				Tracer.Debug($"Existing {this.optionName} found at {this.optionPath}", this);
				using (var sr = new StreamReader(this.optionPath))
				{
					// Content that deserializes to null counts as no option; a top-level value
					// that is not a JSON object makes the cast throw.
					var deserialized = (JObject)JsonConvert.DeserializeObject(sr.ReadToEnd());
					if (deserialized == null)
					{
						return false;
					}

					Tracer.Debug($"{this.optionName} already exists as an option. Override migration will be ignored", this);
					return true;
				}
			}
			else
			{
				Tracer.Debug($"No existing {this.optionName} found", this);
				return false;
			}
		}

		#region Interface implementation

		public virtual IEnumerable<string> Map(Dictionary<string, JObject> overrides)
		{
			if (!this.optionFound)
			{
				var filteredOptions = this.FilterOverrides(overrides);
				foreach (var item in filteredOptions)
				{
					// Subclasses return false to drop a key or to handle it themselves; such keys
					// are skipped without a log line.
					if (this.TryGetValidKey(item, out string validKey))
					{
						if (item.Key != validKey)
							Tracer.Debug($"Mapped option to new format {item.Key} ---> {validKey}", this);

						if (!this.TryAddMatchEntry(validKey, item))
						{
							Tracer.Debug($"Option {validKey} could not be matched with {this.optionName}. Continuing matching.", this);
						}
					}
				}
			}
			// The live set is returned, including entries added outside Map, such as by a subclass
			// constructor.
			return this.matched;
		}

		protected JObject FilterOverrides(Dictionary<string, JObject> overrides)
		{
			overrides.TryGetValue(this.migrationKey, out JObject filteredOptions);
			return filteredOptions ?? EmptyJObject;
		}

		protected virtual bool TryGetValidKey(KeyValuePair<string, JToken> overrideItem, out string overrideKey)
		{
			overrideKey = overrideItem.Key;
			return true;
		}

		protected virtual bool TryAddMatchEntry(string optionKey, KeyValuePair<string, JToken> overrideItem, bool addMatch = true)
		{
			if (this.optionProperties.ContainsKey(optionKey))
			{
				Tracer.Info($"Matched override option {optionKey} with {this.optionName} set", this);
				if (addMatch)
				{
					// The original key is recorded even when it was renamed, so the migrator can
					// tick it off its list of source keys.
					this.matched.Add(overrideItem.Key);
				}

				// If two source keys rename to the same property, the first value stored wins.
				if (!this.mappedOptions.ContainsKey(optionKey))
				{
					this.mappedOptions.Add(optionKey, overrideItem.Value);
				}

				return true;
			}
			return false;
		}

		public void Save()
		{
			if (!this.mappedOptions.Any() || this.optionFound)
			{
				Tracer.Debug($"{this.optionName} has not matched any override options. Skipping creation of option...", this);
				return;
			}

			Tracer.Info($"Creating {this.optionName}", this);

			this.SaveCore();

			Tracer.Info($"Created {this.optionName}", this);
		}

		protected virtual void SaveCore()
		{
			using (var sw = new StreamWriter(this.optionPath))
			{
				// Writes mappedOptions as one flat JSON object of property name to override value,
				// replacing any file at optionPath.
				var newOption = JsonConvert.SerializeObject(this.mappedOptions);
				sw.Write(newOption);
				sw.Flush();
			}
		}

		public abstract bool HasAmbiguousOptions(IEnumerable<string> mappedOptions);
		#endregion
	}
}
