/*
 * Migrates legacy override settings into the current option stores. StartMigrationProcess keeps
 * only those of three known files that exist and stops if there are none. Otherwise it starts file
 * and console tracing, parses each file into a JSON object keyed by its source name, and runs
 * every mapper over the whole dictionary in turn, saving after each one. A mapper that touches an
 * option an earlier mapper already matched aborts the run. Afterwards, files whose path lacks
 * "Options" are renamed to .bkp, and top-level names no mapper claimed are logged as a warning.
 */
using Lannoto.Apps.OverrideMigrator.Mappers;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Store.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using Sources = Lannoto.Common.Tracing.Sources;
using Prov_BackupOption = Lannoto.Store.Ground.Providers.OptionSupport.BackupOptions;
using Prov_TubeOption = Lannoto.Store.Ground.Providers.OptionSupport.TubeOptions;
using Prov_OBSClientOption = Lannoto.Store.Ground.Providers.OptionSupport.OBSClientOptions;
using Prov_OBSCommonOption = Lannoto.Store.Ground.Providers.OptionSupport.OBSCommonOptions;

namespace Lannoto.Apps.OverrideMigrator
{
	class OverrideMigrator
	{
		/// <summary>
		/// Observers are pushed before their subscriptions, so popping disposes the subscriptions
		/// before the observers they feed.
		/// </summary>
		private readonly Stack<IDisposable> _tracerDisposables = new Stack<IDisposable>();

		private readonly IProfileFolderProvider profileFolderProvider;
		/// <summary>
		/// A value is null when a file's JSON deserializes to null; key collection skips those.
		/// </summary>
		private readonly Dictionary<string, JObject> overridedOptions;
		private readonly (string key, string filePath)[] fileInfosCanMigrate;
		/// <summary>
		/// Set in StartMigrationProcess; PreOperation and MainOperation require it to be set first.
		/// </summary>
		private List<(string key, string filePath)> fileInfosToMigrate;
		private IMapper[] optionMappers;
		/// <summary>
		/// Top-level property names from every loaded file; a name found in two files appears
		/// twice.
		/// </summary>
		private List<string> overridedOptionKeys;

		public OverrideMigrator(IProductBrandManager productBrandManager)
		{
			this.profileFolderProvider = new ProfileFolderProvider(productBrandManager);
			ProfilePathProvider profilePathProvider = new ProfilePathProvider(this.profileFolderProvider.ProfileFolderParent);
			// Each key names its source in overridedOptions; the first two files come from the
			// override folder and the third from the options folder.
			this.fileInfosCanMigrate = new[]
			{
				("DedupOverride", Path.Combine(this.profileFolderProvider.OverrideFolderParent,"DedupOverride.txt")),
				("AosConfiguration", Path.Combine(this.profileFolderProvider.OverrideFolderParent, FileAndFolderNames.AosProfileFolderConfigurationPath)),
				("ConcurrencyOptions", Path.Combine(profilePathProvider.OptionsFolder, "TubeOptions.altj")),
			};
			this.overridedOptions = new Dictionary<string, JObject>();
		}

		public void StartMigrationProcess()
		{
			try
			{
				// Existence is checked only here, so a file removed later throws in PreOperation
				// and is caught below.
				this.fileInfosToMigrate = this.fileInfosCanMigrate.Where(info => File.Exists(info.filePath)).ToList();
				if (this.fileInfosToMigrate.Count == 0)
				{
					// The finally block still runs and finds an empty stack, so no log file is
					// created.
					return;
				}
				this.SetupTracing();
				this.PreOperation();
				this.MainOperation();
			}
			catch (Exception ex)
			{
				// Any failure ends the run; mappers that already saved keep their output, and
				// files are not renamed if the failure comes before the move loop.
				Tracer.Error("An error occurred while migrating overrides", ex, this);
			}
			finally
			{
				this.CleanupTracing();
			}
		}

		private void SetupTracing()
		{
			// With UtcNow, the K specifier appends "Z" to the timestamp.
			string logFolderPath = Path.Combine(this.profileFolderProvider.LogFolderParent, "OverrideMigrator", $"OverrideMigrator_{DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssK")}.log");
			Directory.CreateDirectory(Path.GetDirectoryName(logFolderPath));
			var textWriterObserver = new TextWriterObserver(logFolderPath);
			var consoleWriterObserver = new ConsoleWriterObserver();
			_tracerDisposables.Push(textWriterObserver);
			_tracerDisposables.Push(consoleWriterObserver);
			// The log file receives every Main and MetaTrace item, while the console gets only
			// Main items that pass FilterTraceItem.
			_tracerDisposables.Push(Sources.DefaultSources.Main.TraceItems.Subscribe(textWriterObserver));
			_tracerDisposables.Push(Sources.DefaultSources.MetaTrace.TraceItems.Subscribe(textWriterObserver));
			_tracerDisposables.Push(Sources.DefaultSources.Main.TraceItems.Where(this.FilterTraceItem).Subscribe(consoleWriterObserver));
			// Thresholds drop to the smallest int value, leaving filtering to the subscribers.
			Sources.DefaultSources.Main.Threshold = (TraceLevel)Int32.MinValue;
			Sources.DefaultSources.MetaTrace.Threshold = (TraceLevel)Int32.MinValue;
			Tracer.Banner("OverrideMigrator", this);
			Tracer.TraceSystemInfo(this);
		}

		private void PreOperation()
		{
			this.LoadMappers();

			foreach (var fileInfo in this.fileInfosToMigrate)
			{
				using (var sr = new StreamReader(fileInfo.filePath))
				{
					// A file whose top-level JSON is not an object fails this cast.
					this.overridedOptions[fileInfo.key] = (JObject)JsonConvert.DeserializeObject(sr.ReadToEnd());
				}
			}
			// Properties() flattens only top-level properties across all non-null objects; nested
			// names are not included.
			this.overridedOptionKeys = this.overridedOptions.Values.Where(o => o != null).Properties().Select(p => p.Name).ToList();
		}

		private void MainOperation()
		{
			HashSet<string> matchedOptions = new HashSet<string>();

			foreach (IMapper mapper in this.optionMappers)
			{
				// Each mapper receives every loaded file, not just the one that matches it.
				var matchedTwinOptions = mapper.Map(this.overridedOptions);

				// The check runs before the union, so it compares against options claimed by
				// earlier mappers only; a failure here skips this mapper's Save.
				if (mapper.HasAmbiguousOptions(matchedOptions))
				{
					throw new AmbiguousMatchException("Options which were already matched were found");
				}
				matchedOptions.UnionWith(matchedTwinOptions);
				mapper.Save();
			}

			// The TubeOptions file stays in place; the others become, for example,
			// DedupOverride.txt.bkp.
			foreach (var fileInfo in this.fileInfosToMigrate.Where(fileInfo => !fileInfo.filePath.Contains("Options")))
			{
				FileOp.SafeMove(fileInfo.filePath, $"{fileInfo.filePath}.bkp", true);
			}

			// Except returns distinct names, so a name repeated across files is reported once.
			var unmatchedOptions = this.overridedOptionKeys.Except(matchedOptions);
			if (unmatchedOptions.Any())
			{
				Tracer.Warn("\nOverrides not migrated. Requires manual migration or are deprecated", unmatchedOptions, this);
			}
		}

		private void CleanupTracing()
		{
			while (this._tracerDisposables.Any())
			{
				this._tracerDisposables.Pop().Dispose();
			}
		}

		/// <summary>
		/// Errors always reach the console; Info (the banner's level) and above only when the caller belongs to this
		/// assembly, so other components' chatter stays in the file log.
		/// </summary>
		private bool FilterTraceItem(TraceItem item)
		{
			if (item.Level >= (TraceLevel.Error))
			{
				return true;
			}
			else if (item.Level >= (TraceLevel.Info))
			{
				// Caller may be a Type or an instance; a null caller yields null, which never
				// equals this assembly.
				return ((item.Caller as Type) ?? item.Caller?.GetType())?.Assembly == this.GetType().Assembly;
			}
			return false;
		}

		private void LoadMappers()
		{
			// Order matters: earlier mappers claim options first, so a later mapper that touches
			// the same names triggers the ambiguity exception.
			this.optionMappers = new IMapper[]
			{
				new DedupOverrideOptionsMapper<BackupControllerOptions>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<Prov_BackupOption>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<RestoreControllerOptions>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<TubeControllerOptions>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<Prov_TubeOption>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<VSSOptions>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<Prov_OBSClientOption>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<Prov_OBSCommonOption>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<ReplicationControllerOptions>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<RetentionCleanupControllerOptions>(this.profileFolderProvider),
				new DedupOverrideOptionsMapper<VmwareControllerOptions>(this.profileFolderProvider),
				new AosConfigurationOptionsMapper(this.profileFolderProvider),
				new ConcurrencyOptionsMapper(this.profileFolderProvider),
			};
		}
	}
}
