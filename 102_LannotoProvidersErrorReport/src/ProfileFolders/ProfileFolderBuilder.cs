/*
 * Builds the path lists for a profile-folder copy in an error report: folders to include and
 * folders or files to exclude. Both lists are lazy iterators, so trace lines and settings checks
 * run only as the caller enumerates. Excludes cover data stores, caches, temp folders and older
 * log archive zips. ExcludeLogArchiveZipFiles picks those zips by the timestamp in their names.
 * Consumers compare these paths as exact strings, so they must be built the same way as the
 * copier's enumerated paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;

using Lannoto.Base.IO;
using Lannoto.Common.Utils.IO;
using Paths = Lannoto.Base.IO.Paths;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ErrorReport.ProfileFolders
{
	public class ProfileFolderBuilder
	{
		/// <summary>
		/// Matches a name of the form year-month-day_hours-minutes-seconds.zip, case-insensitive,
		/// once any prefix has been stripped.
		/// </summary>
		private static readonly Regex LogArchiveZipRegex = new Regex(@"^(?<year>\d{4})-(?<month>\d{2})-(?<day>\d{2})_(?<hours>\d{2})-(?<minutes>\d{2})-(?<seconds>\d{2}).ZIP$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		private readonly ILogProvider logProvider;
		private readonly IProfileFolderProvider profileFolderProvider;

		public ProfileFolderBuilder(ILogProvider logProvider, IProfileFolderProvider profileFolderProvider)
		{
			this.logProvider = logProvider;
			this.profileFolderProvider = profileFolderProvider;
		}

		public IEnumerable<string> BuildIncludes(IReporterBuilderSettings reportSettings)
		{
			// The backup data cache is included only when the profile parent and dynamic profile
			// parent are the same string.
			if (profileFolderProvider.ProfileFolderParent == profileFolderProvider.DynamicProfileFolderParent)
			{
				yield return profileFolderProvider.BackupDataFolderCache;
			}

			yield return profileFolderProvider.LogFolderParent;
			yield return profileFolderProvider.OverrideFolderParent;

			if (reportSettings.IncludeTemp)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - Including " + Globals.TempFolder + ".");
				yield return profileFolderProvider.TempFolder;
			}
			if (reportSettings.IncludeTempAbs)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - Including " + Globals.DataTransferTempAbsFolder + ".");
				yield return Paths.Combine(profileFolderProvider.ProfileFolderParent, Globals.DataTransferTempAbsFolder);
			}
			if (reportSettings.IncludeTempFlr)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - Including " + Globals.DataTransferTempFlrFolder + ".");
				yield return Paths.Combine(profileFolderProvider.ProfileFolderParent, Globals.DataTransferTempFlrFolder);
			}
			if (reportSettings.IncludeTransferTemp)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - Including " + Globals.DataTransferTempFolder + ".");
				yield return Paths.Combine(profileFolderProvider.ProfileFolderParent, Globals.DataTransferTempFolder);
			}

			yield return profileFolderProvider.VerificationFolder;
			yield return Paths.Combine(profileFolderProvider.ProfileFolderParent, Globals.VddkFolderName);
			yield return profileFolderProvider.SplaFolderParent;
			yield return Paths.Combine(profileFolderProvider.ProfileFolderParent, Globals.ConversionFolderName);

			var vmbStoreServiceProfile = Paths.Combine(profileFolderProvider.ProfileFolderParent, Globals.SBL.StoreServiceProfileFolder);

			yield return Paths.CombineMultiple(vmbStoreServiceProfile, Globals.LogsFolderName);
			yield return Paths.CombineMultiple(vmbStoreServiceProfile, Globals.SBL.DedupService.RootFolder);
			yield return Paths.Combine(profileFolderProvider.ProfileFolderParent, Globals.OptionsFolder);

			// The parent of the profile folder is the shared root, so the OBS profile is resolved
			// as a sibling folder.
			var vmwProfileRoot = Paths.GetDirectoryName(profileFolderProvider.ProfileFolderParent);
			var aosProfileFolder = Paths.Combine(vmwProfileRoot, Globals.OBSProfileFolder);

			yield return Paths.Combine(aosProfileFolder, Globals.LogsFolderName);
			yield return Paths.Combine(aosProfileFolder, Globals.BackupDataFolderName);
			yield return Paths.Combine(aosProfileFolder, Globals.AosVerificationFolder);
			yield return Paths.Combine(aosProfileFolder, Globals.AosVerificationFolder);
			yield return Paths.Combine(aosProfileFolder, Globals.BaasConnectorLogs);
			yield return Paths.Combine(aosProfileFolder, Globals.OverrideFolder);
			yield return Paths.Combine(aosProfileFolder, Globals.OptionsFolder);

			var aosStoreServiceProfile = Paths.Combine(aosProfileFolder, Globals.SBL.StoreServiceProfileFolder);

			yield return Paths.CombineMultiple(aosStoreServiceProfile, Globals.LogsFolderName);
			yield return Paths.CombineMultiple(aosStoreServiceProfile, Globals.SBL.DedupService.RootFolder);
		}

		public static IEnumerable<string> ExcludeLogArchiveZipFiles(string filePrefix, string logArchiveFolder)
		{
			// With DateTime equality only ticks count, so the == MinValue test below still works
			// despite the Utc kind.
			DateTime latestFound = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

			if (Directory.Exists(logArchiveFolder))
			{
				// Descending string order puts the newest timestamp first, because the fields are
				// fixed-width and zero-padded.
				var files = Directory.EnumerateFiles(logArchiveFolder, "*.zip").OrderByDescending(f => f).ToList();

				foreach (var file in files)
				{
					var fileName = Path.GetFileName(file);
					if (fileName.StartsWith(filePrefix, StringComparison.OrdinalIgnoreCase))
					{
						fileName = fileName.Substring(filePrefix.Length);

						var match = LogArchiveZipRegex.Match(fileName);

						if (match.Success)
						{
							var validFormat = false;

							try
							{
								var parsedDate = new DateTime(int.Parse(match.Groups["year"].Value),
									int.Parse(match.Groups["month"].Value),
									int.Parse(match.Groups["day"].Value),
									int.Parse(match.Groups["hours"].Value),
									int.Parse(match.Groups["minutes"].Value),
									int.Parse(match.Groups["seconds"].Value),
									DateTimeKind.Utc);

								// The first name that parses, the newest, becomes the reference
								// and is never replaced.
								if (latestFound == DateTime.MinValue)
								{
									latestFound = parsedDate;
								}

								if (parsedDate <= latestFound)
								{
									// Only archives from a different month or year than the newest
									// are yielded, that is, excluded. Example: if the newest is
									// from month 5, another month-5 archive stays in the report
									// and a month-4 one is excluded.
									if ((latestFound.Month != parsedDate.Month) || (latestFound.Year != parsedDate.Year))
									{
										validFormat = true;
									}
								}
							}
							catch
							{
								// ignored
							}

							// Out-of-range values such as month 13 make the DateTime constructor
							// throw; the file is then not yielded and so stays included.
							if (validFormat)
							{
								yield return file;
							}
						}
					}
				}
			}
		}

		public IEnumerable<string> BuildExcludes()
		{
			yield return Paths.Combine(profileFolderProvider.LogFolderParent, Globals.VmWareCbtData);
			yield return profileFolderProvider.ConsoleConnectionDetailsStoragePath;
			yield return profileFolderProvider.ConsoleInstanceDetailsStoragePath;

			var vmbProfileRoot = Paths.GetDirectoryName(profileFolderProvider.ProfileFolderParent);
			var vmbProfileFolder = Paths.Combine(vmbProfileRoot, Globals.VMBProfileFolder);

			yield return Paths.CombineMultiple(
				vmbProfileFolder,
				Globals.SBL.StoreServiceProfileFolder,
				Globals.SBL.DedupService.RootFolder,
				Globals.SBL.DedupService.TrackedBlockDetailsFolder);

			yield return Paths.Combine(
				vmbProfileFolder,
				Globals.SBL.StoreFolder);

			var aosProfileFolder = Paths.Combine(vmbProfileRoot, Globals.OBSProfileFolder);

			yield return Paths.CombineMultiple(
				aosProfileFolder,
				Globals.SBL.StoreServiceProfileFolder,
				Globals.SBL.DedupService.RootFolder,
				Globals.SBL.DedupService.TrackedBlockDetailsFolder);

			yield return Paths.Combine(
				aosProfileFolder,
				Globals.SBL.StoreFolder);

			//
			// Skip Large Working Files
			//
			yield return Paths.Combine(profileFolderProvider.AosFolderParent, Globals.DataTransferTempFolder);
			yield return Paths.Combine(profileFolderProvider.AosFolderParent, Globals.BaasConnectorCache);
			yield return Paths.Combine(profileFolderProvider.AosFolderParent, Globals.TempFolder);

			// An empty prefix means only bare timestamp names qualify.
			foreach (var excludeLogArchiveZipFile in ExcludeLogArchiveZipFiles(string.Empty, profileFolderProvider.LogArchiveFolder))
			{
				yield return excludeLogArchiveZipFile;
			}
			// A second archive folder under the OBS profile logs gets the same treatment.
			foreach (var excludeLogArchiveZipFile in ExcludeLogArchiveZipFiles(string.Empty, Paths.Combine(Paths.Combine(Paths.Combine(vmbProfileRoot, Globals.OBSProfileFolder), Globals.LogsFolderName), FileAndFolderNames.LogArchiveFolder)))
			{
				yield return excludeLogArchiveZipFile;
			}
		}
	}
}
