/*
 * Runs one virtual machine backup job as an abstract base. DoWork fixes the order: it loads the
 * parameters, resolves the configuration and backup location, opens the dedup repository and
 * selects a realm, and rolls back any unfinished earlier run. It then registers an IN PROGRESS
 * history entry and hands off to the subclass's MainBackupOperations. On every outcome a finally
 * block finalises the history entry and builds updated reset flags, rolls back failed runs,
 * applies old-format retention and scans the host event log. Steps pass state through protected
 * fields, so each step assumes the earlier ones have set them. Static helpers load the
 * configuration into a preloaded object before a job and write reset flags, sharing details and
 * agent status back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Mappers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Resources.Strings;
using SourceFileTypes = Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;

namespace Lannoto.Providers.Controllers.LocalControllers
{
	/// <summary>
	/// Subclasses supply MainBackupOperations and may override the virtual hooks; DoWork calls
	/// everything else in a fixed sequence.
	/// </summary>
	public abstract class BaseBackupController : BaseOperationController
	{
		/// <summary>
		/// Grouping key attached to some SuspiciousEvents filters. ScanEventLog returns the tally
		/// for this group, and FollowUpOperations raises its warning only when that tally is
		/// non-zero and the run also saw a network drop.
		/// </summary>
		public const int DelayedWriteFailedGrouping = 1;

		/// <summary>
		/// Filters matched by ScanEventLog against events logged since the job started. Any match
		/// counts as a suspicious record. Filters tagged with DelayedWriteFailedGrouping also add
		/// to that group's tally. Each filter names one level, so the same event ID appears twice
		/// when both warning and error levels are wanted.
		/// </summary>
		public static readonly EventLogQueryParameters.EventFilter[] SuspiciousEvents = new[]
		{
			// https://www.google.com/search?q=windows+event+id+140+Provider:+%27Microsoft-Windows-VolumeSnapshot-Driver%27
			new EventLogQueryParameters.EventFilter
			{
				EventId = 140,
				ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
				Level = EventLogQueryParameters.Levels.Warning
			},

			// https://www.google.com/search?q=windows+event+id+52+Provider+Microsoft-Windows-Ntfs
			new EventLogQueryParameters.EventFilter
			{
				EventId = 52,
				ProviderName = "disk",
				Level = EventLogQueryParameters.Levels.Warning
			},

			// https://www.google.com/search?q=windows+event+id+50+NTFS+Delayed+Write+failed
			new EventLogQueryParameters.EventFilter
			{
				EventId = 50,
				ProviderName = "Ntfs",
				Level = EventLogQueryParameters.Levels.Warning,
				Grouping = DelayedWriteFailedGrouping
			},

			new EventLogQueryParameters.EventFilter
			{
				EventId = 55,
				ProviderGuid = new Guid("{DD70BC80-EF44-421B-8AC3-CD31DA613A4E}"),
				Level = EventLogQueryParameters.Levels.Error
			},
			new EventLogQueryParameters.EventFilter
			{  
				// https://www.google.com/search?q=windows+event+id+98+Provider:+%E2%80%98Microsoft-Windows-VolumeSnapshot-Driver
				EventId = 98,
				ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
				Level = EventLogQueryParameters.Levels.Error
			},
			new EventLogQueryParameters.EventFilter
			{
				// https://www.google.com/search?q=windows+event+id+98+Provider:+%E2%80%98Microsoft-Windows-VolumeSnapshot-Driver
				EventId = 98,
				ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
				Level = EventLogQueryParameters.Levels.Warning
			},
			new EventLogQueryParameters.EventFilter
			{
				// https://www.google.com/search?q=windows+event+id+7+Microsoft-Windows+-disk
				EventId = 7,
				ProviderName = "disk",
				Level = EventLogQueryParameters.Levels.Error
			},
			new EventLogQueryParameters.EventFilter
			{
				// https://www.google.com/search?q=windows+event+id+154+source:+Microsoft-Windows-disk
				EventId = 154,
				ProviderName = "disk",
				Level = EventLogQueryParameters.Levels.Error
			},
			new EventLogQueryParameters.EventFilter
			{
				// https://support.microsoft.com/en-gb/help/819465/error-message-when-browsing-network-folders-in-windows-server-2003-or
				EventId = 50,
				ProviderName = "mrxsmb",
				Level = EventLogQueryParameters.Levels.Warning,
				Grouping = DelayedWriteFailedGrouping
			},
			new EventLogQueryParameters.EventFilter
			{
				// https://www.google.com/search?q=windows+event+id+50+Mup
				EventId = 50,
				ProviderName = "Mup",
				Level = EventLogQueryParameters.Levels.Warning,
				Grouping = DelayedWriteFailedGrouping
			},
			new EventLogQueryParameters.EventFilter
			{
				// https://www.google.com/search?q=windows+event+id+139+Mup
				EventId = 139,
				ProviderName = "Mup",
				Level = EventLogQueryParameters.Levels.Warning,
				Grouping = DelayedWriteFailedGrouping
			}
		};

		/// <summary>
		/// Taken from Job.PreloadedConfig by InitialiseLocations, or loaded from the database there
		/// when the job carries none.
		/// </summary>
		protected BackupPreloadedConfig BackupPreloadedConfig;
		protected VirtualMachine VirtualMachine;
		protected Host HostMachine;

		/// <summary>
		/// VM folder inside the selected realm, set by SetVmBackupFolder; PreBackupOperations
		/// builds the history manager and rollback provider on it.
		/// </summary>
		protected string VmBackupFolder;

		/// <summary>
		/// Data folder of the selected realm; DoWork's finally only logs the file lists when both
		/// this and VmBackupFolder are set.
		/// </summary>
		protected string RealmDataFolder;

		/// <summary>
		/// Copied from the licence details only when they exist, then reported in the operation
		/// result.
		/// </summary>
		protected bool SplaLicense;
		protected string LicenseKey;

		/// <summary>
		/// Built and registered IN PROGRESS by PrepareBackupData, then completed by
		/// FinaliseBackupData. If it is still null at the end, the run failed before that point and
		/// finalising only releases the backup data.
		/// </summary>
		protected BackupHistory NewBackupHistoryEntry;
		protected BackupParameters BackupParameters;

		protected BackupLocation BackupLocation;
		/// <summary>
		/// Maps a location as seen after sharing to its unshared form. Reset flag matching, the job
		/// retrospective and LocationUsed look up the unshared form here, so they refer to the
		/// configured location.
		/// </summary>
		protected Dictionary<BackupLocation, BackupLocation> BackupLocationsUnshared = new Dictionary<BackupLocation, BackupLocation>();

		/// <summary>
		/// Filled by PerformV6Retention with only those retention runs that kept history entries,
		/// then handed to the result.
		/// </summary>
		protected List<RetentionResults> RetentionResults;

		/// <summary>
		/// Stays MinValue unless PrepareBackupData finds a deleted version, whose timestamp then
		/// replaces it.
		/// </summary>
		protected DateTime RetentionDateTimeForDtRestore = DateTime.MinValue;

		protected VssAgentStatus AgentStatus;

		protected DedupService DedupServiceDetails;

		protected bool AddedCbtWarning;

		/// <summary>
		/// Filled through AllowOperation's out parameter in DoWork.
		/// </summary>
		protected DateTime LastSuccessfulBackupForTimezoneCheck = DateTime.MinValue;
		protected readonly SortedList<string, SortedList<long, long>> CbtChangeLists = new SortedList<string, SortedList<long, long>>();
		protected readonly SortedList<string, long> CbtChangeSizes = new SortedList<string, long>();

		/// <summary>
		/// Copied into the result by BuildOperationResult; these defaults are reported unless a
		/// subclass changes them.
		/// </summary>
		protected BackupCbtStatus SavedCbtStatusForBackupResult = BackupCbtStatus.Disabled;
		protected ValidationStatus SavedCbtValidationForBackupResult = ValidationStatus.Accepted;

		protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;

		protected IBackupProvider BackupProvider;

		protected HostOperatingSystemType OperatingSystemType;

		/// <summary>
		/// Key text from the preloaded config; PrepareEncryption derives EncKey from it when
		/// encryption is on.
		/// </summary>
		protected string Password;

		protected IConfigurationProvider ConfigurationProvider;
		/// <summary>
		/// Derived in PrepareEncryption and passed to realm selection; DoWork's finally clears it
		/// and sets it to null whatever the outcome.
		/// </summary>
		protected EncryptionKey EncKey;
		protected Guid RealmId;

		/// <summary>
		/// Reset state for this VM and location, read by FirstBackupOrPermissionGranted and by the
		/// repair check.
		/// </summary>
		protected ResetFlag ResetFlag;
		/// <summary>
		/// Set, with the reason below, when a check decides the next backup must start again;
		/// FinaliseBackupData copies both into the reset flag of a failed run.
		/// </summary>
		protected bool ResetRequiredDuringNextBackup;

		protected ResetBackupReason ResetRequiredDuringNextBackupReason = ResetBackupReason.Unknown;

		/// <summary>
		/// Becomes true once the backup provider has loaded the backup data; FinaliseBackupData
		/// releases that data without a history entry only when this is set.
		/// </summary>
		private bool gotBackupData;

		/// <summary>
		/// True only after the IN PROGRESS entry has been committed. FollowUpOperations rolls back
		/// a failed run only in that case, and clears the flag after a successful rollback.
		/// </summary>
		private bool inProgressEntryRegistered;

		/// <summary>
		/// Set in DoWork's general catch from the caught exception, and combined in
		/// FollowUpOperations with the delayed-write event count.
		/// </summary>
		private bool networkDropErrorDetected;

		protected string RealmPath;

		/// <summary>
		/// Created by CreateDataVerificationResult, extended by SetAffectedVMs and attached to the
		/// result by BuildOperationResult.
		/// </summary>
		private DataVerificationResults dataVerificationResults;

		private readonly JsonSerializer jsonSerializer = new JsonSerializer();

		protected BaseBackupController(Job job, IProviderFactory providerFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider) : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
		{
			logProvider?.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating BaseBackupController");
			inProgressEntryRegistered = false;
		}

		/// <summary>
		/// Created in PreBackupOperations and null before that; FinaliseBackupData checks for null
		/// before using it.
		/// </summary>
		protected IBackupHistoryManager BackupHistoryManager { get; private set; }

		protected abstract void MainBackupOperations();

		/// <summary>
		/// True when a reset flag exists and either no backup has been taken at this location or a
		/// reset was permitted. Example: BackupTaken true and ResetPermissionGranted false gives
		/// false, so the repository opens with FileMode.Open only and the VM must already exist. A
		/// null ResetFlag also gives false.
		/// </summary>
		protected bool FirstBackupOrPermissionGranted => ResetFlag != null && (!ResetFlag.BackupTaken || ResetFlag.ResetPermissionGranted);

		protected virtual void InitialiseParameters()
		{
			// Throws rather than continuing, because every later step reads BackupParameters.
			if (Job.OperationParameters == null)
			{
				throw new ArgumentNullException("Job", "BaseOperationParameters are not not set to an instance");
			}

			// Compares exact types, so an instance of a class derived from BackupParameters is
			// also rejected.
			if (Job.OperationParameters.GetType() != typeof(BackupParameters))
			{
				throw new InvalidCastException("BaseOperationParameters are not of type BackupParameters");
			}

			BackupParameters = Job.OperationParameters as BackupParameters;

			// The UTC conversion below sits inside this check, so it only happens when a logger is
			// present.
			if (BackupParameters != null && Logger != null)
			{
				// MinValue is kept as the unset marker; any other version time is converted to
				// UTC.
				if (BackupParameters.VersionTime != DateTime.MinValue)
				{
					BackupParameters.VersionTime = BackupParameters.VersionTime.ToUniversalTime();
				}

				Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
					"BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " + BackupParameters.VersionTime.ToLongTimeString());
				Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
					"BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);

				if (BackupParameters.BackupSourceFiles != null)
				{
					Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
						"BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count);

					foreach (var backupSourceFile in BackupParameters.BackupSourceFiles)
					{
						Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
							"BackupSourceFile: path: " + backupSourceFile.SourcePath);
						Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
							"BackupSourceFile: platform path: " + backupSourceFile.PlatformPath);
					}
				}

				if (BackupParameters.BackupLocationOverride != null)
				{
					Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
						"BackupParameters: BackupLocationOverride: true");
				}
			}

			// Later steps use this provider for lock timeouts, compression, repair and the
			// verification folder, so InitialiseParameters must run before InitialiseLocations.
			ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);

			RetentionResults = new List<RetentionResults>();

			ProgressObject = new BaseProgressObject
			{
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true, //initialising may take a while, so marquee preferable to 0% indicator.
				CurrentOperationCode = "BACKUP",
				CurrentSubOperationCode = "PREPARING"
			};

			SetProgressObject(ProgressObject);
		}

		/// <summary>
		/// With verify false, writes the VM, host and cluster identity to the backup data. With
		/// verify true, it also records the job time and the given result. When leaveLocked is set,
		/// it waits one second and then reads the data back with the lock argument set, so the data
		/// stays locked for the rest of the run. Any failure is rethrown under code 001 with the
		/// original as the inner exception.
		/// </summary>
		private void ProcessSetBackupData(bool leaveLocked = false, bool verify = false, BaseResult result = BaseResult.ExceptionThrown)
		{
			Log(MethodBase.GetCurrentMethod().Name, "Setting backup data...");

			try
			{
				if (!verify)
				{
					BackupHistoryManager.SetBackupData(VirtualMachine.VirtualMachineName, Job.HostId, Job.HostName, HostMachine.ClusterId);
				}
				else
				{
					BackupHistoryManager.SetBackupData(VirtualMachine.VirtualMachineName, Job.HostId, Job.HostName, HostMachine.ClusterId, Job.OperationTime, result, true);
				}

				if (leaveLocked)
				{
					Thread.Sleep(1000);

					Log(MethodBase.GetCurrentMethod().Name, "Leaving locked!");
					BackupHistoryManager.GetBackupData(true);
				}
			}
			catch (Exception ex)
			{
				//Do not overwrite because the original exception will have been more detailed.
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_001", ex);
			}
		}

		/// <summary>
		/// Matches a location against the preloaded reset flags, case-insensitively. Local
		/// locations match on volume serial number and directory, network locations on UNC path,
		/// and other location types match nothing. No match returns a new ResetFlag; several
		/// matches return the first one. Throws codes 021, 022 and 023 when the location, the
		/// config or its flag list is null.
		/// </summary>
		private ResetFlag GetResetFlagBasedOnLocation(BackupLocation location)
		{
			var resetFlags = new List<ResetFlag>();

			if (location == null)
			{
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_021");
			}

			if (BackupPreloadedConfig == null)
			{
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_022");
			}

			if (BackupPreloadedConfig.ResetFlags == null)
			{
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_023");
			}

			// This catches scenarios when Location might be different from config due to copy share change, so we try to match based on the unshared Location
			var locationToUse = BackupLocationsUnshared.ContainsKey(location) ? BackupLocationsUnshared[location] : location;

			// Matching uses the unshared form of the location, so a share change in the
			// configuration does not hide the stored flag.
			foreach (var resetFlag in BackupPreloadedConfig.ResetFlags)
			{
				if (locationToUse is LocalBackupLocation)
				{
					var localLocation = locationToUse as LocalBackupLocation;

					Log(MethodBase.GetCurrentMethod().Name, "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
					Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory);

					if (resetFlag.LocalLocationVolumeSerialNumber.Equals(localLocation.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase) &&
							resetFlag.LocalLocationDirectory.Equals(localLocation.Directory, StringComparison.OrdinalIgnoreCase))
					{
						resetFlags.Add(resetFlag);
						Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
					}
				}
				else if (locationToUse is NetworkBackupLocation)
				{
					var networkLocation = locationToUse as NetworkBackupLocation;

					Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath);

					if (resetFlag.NetworkLocationUncPath.Equals(networkLocation.UncPath, StringComparison.OrdinalIgnoreCase))
					{
						resetFlags.Add(resetFlag);
						Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
					}
				}
			}

			// Returns an empty flag instead of null, so callers can read its properties without a
			// null check.
			if (resetFlags.Count == 0)
			{
				Log(MethodBase.GetCurrentMethod().Name, "No reset flags found for this vm, cluster, location combination.");

				// Return an empty reset flag
				return new ResetFlag();
			}

			if (resetFlags.Count > 1)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Multiple reset flags found for the same location, vm, cluster combination.  Using first reset flag.");
				return resetFlags.First();
			}

			Log(MethodBase.GetCurrentMethod().Name, "One reset flag found for this vm, cluster, location combination.");
			return resetFlags.First();
		}

		/// <summary>
		/// Builds a flag marked as primary and V7, which is the filter GetConfigurationData applies
		/// when loading, so a saved flag is found again on the next run. The location fields are
		/// filled according to the location type. A null location throws code 024 only after the
		/// object has been built.
		/// </summary>
		private ResetFlag CreateResetFlag(string cluserId, string vmId, BackupLocation location, bool backupTaken, bool resetRequired, ResetBackupReason resetRequiredReason, bool resetPermissionGranted, bool forceResetOnNextBackup)
		{
			var resetFlag = new ResetFlag
			{
				BackupTaken = backupTaken,
				ClusterId = cluserId,
				VirtualMachineSystemId = vmId,
				ForceReset = forceResetOnNextBackup,
				ResetPermissionGranted = resetPermissionGranted,
				ResetRequired = resetRequired,
				ResetRequiredReason = resetRequiredReason,
				IsPrimaryLocation = true,
				LastBackupVersionFormat = BackupVersionFormat.V7
			};

			if (location == null)
			{
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_024");
			}

			if (location is LocalBackupLocation)
			{
				var localLocation = location as LocalBackupLocation;

				Log(MethodBase.GetCurrentMethod().Name, "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
				Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory);

				resetFlag.LocationType = LocationType.Local;
				resetFlag.LocalLocationVolumeSerialNumber = localLocation.VolumeSerialNumber;
				resetFlag.LocalLocationDirectory = localLocation.Directory;
			}
			else if (location is NetworkBackupLocation)
			{
				var networkLocation = location as NetworkBackupLocation;

				Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath);

				resetFlag.LocationType = LocationType.Network;
				resetFlag.NetworkLocationUncPath = networkLocation.UncPath;
			}

			return resetFlag;
		}

		/// <summary>
		/// Starts an empty verification result for the current location; SetAffectedVMs adds realms
		/// to it later.
		/// </summary>
		private void CreateDataVerificationResult()
		{
			dataVerificationResults = new DataVerificationResults
			{
				AffectedRealms = new List<DataVerificationRealmResult>(),
				BackupLocation = BackupLocation,
				FullScanComplete = false,
				Percentage = 0
			};
		}

		/// <summary>
		/// Asks the verification provider which VMs are affected under RealmPath and records them
		/// under the given realm GUID. Every failure is logged as a warning and swallowed,
		/// including null arguments or a result object that was never created, so callers never see
		/// an exception.
		/// </summary>
		protected void SetAffectedVMs(IDataVerificationProvider verificationProvider, string realmGuid)
		{
			try
			{
				if (verificationProvider == null)
				{
					throw new ArgumentNullException(nameof(verificationProvider));
				}

				if (string.IsNullOrEmpty(realmGuid))
				{
					throw new ArgumentNullException(nameof(realmGuid));
				}

				Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Getting affected VMs for realm {realmGuid}");
				var affectedEntities = verificationProvider.GetAffectedVms(RealmPath);
				var affectedRealm = new DataVerificationRealmResult(realmGuid, affectedEntities.ToList());
				dataVerificationResults.AffectedRealms.Add(affectedRealm);
				Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {affectedEntities.Count} affected VMs");
			}
			catch (Exception ex)
			{
				Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to get affected VMs", ex);
			}
		}

		/// <summary>
		/// Stops the active timer and measures whole seconds from Job.OperationTime to now; for
		/// example, a start at 10:00:00 and a build at 10:05:30 give TotalDuration 330. Files are
		/// counted only on success, so on failure NewBackupHistoryEntry may be null. The VSS result
		/// falls back to Success when the parameters were never loaded.
		/// </summary>
		protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			Log(MethodBase.GetCurrentMethod().Name, "Building backup result: " + result);

			StopActiveTime();

			var currentTime = DateTime.Now;

			var returnResult = new BackupOperationResult
			{
				TimeEnded = currentTime,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)currentTime.Subtract(Job.OperationTime).TotalSeconds,
				VssResult = BackupParameters == null ? SnapshotResult.Success : BackupParameters.SnapshotResult,
				FilesProcessedCount = result != BaseResult.Success ? 0 : NewBackupHistoryEntry.Files.Count(file => file.Updated),
				HasWarnings = warningIcon,
				RetentionResults = RetentionResults,
				SplaLicense = SplaLicense,
				LicenseKey = LicenseKey,
				VssAgentStatus = AgentStatus,
				CbtBackupStatus = SavedCbtStatusForBackupResult,
				CbtValidationStatus = SavedCbtValidationForBackupResult,
				BackupVersionFormat = BackupVersionFormat.V7,
				DataVerificationResults = dataVerificationResults
			};

			return returnResult;
		}

		/// <summary>
		/// Resolves everything the backup needs before data moves. It loads the config, picks the
		/// location and its reset flag, sets the job retrospective, prepares the location, gets the
		/// backup provider, repairs if permitted, and then prepares encryption and the VM folder.
		/// The order matters. TemporaryFolderProvider must already exist, and ResetFlag must be set
		/// before the repair and before SetVmBackupFolder reads FirstBackupOrPermissionGranted.
		/// PrepareEncryption must come before SetVmBackupFolder, because realm selection uses
		/// EncKey.
		/// </summary>
		protected void InitialiseLocations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Initialising locations...");

			ProgressObject.CurrentSubOperationCode = "PREPARING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;

			SetProgressObject(ProgressObject);

			//check preloadedConfig exists
			BackupPreloadedConfig = Job.PreloadedConfig as BackupPreloadedConfig;

			// A job without a preloaded config loads one from the database here and stores it on
			// the job, so later readers reuse it.
			if (BackupPreloadedConfig == null)
			{
				Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
				BackupPreloadedConfig = (BackupPreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider,
					ConfigurationProvider, ProviderFactory.DedupProvider, ProviderFactory.ProfileFolderProvider, Logger);
				Job.PreloadedConfig = BackupPreloadedConfig;

				ShareLocations(ProviderFactory.SmbProvider, BackupPreloadedConfig, Logger);
			}

			Log(MethodBase.GetCurrentMethod().Name, "Setting controller variables from PreloadedConfig");

			HostMachine = BackupPreloadedConfig.HostMachine;

			// The cluster ID is required, because reset flags, repository checks and VM folder
			// paths are all keyed by it.
			if (string.IsNullOrEmpty(HostMachine.ClusterId))
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cluster ID cannot be empty");
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_003");
			}

			VirtualMachine = BackupPreloadedConfig.VirtualMachine;
			Password = BackupPreloadedConfig.EncryptionKey;
			// Encryption without a key fails here; PrepareEncryption repeats the check before
			// deriving EncKey.
			if (VirtualMachine.BackupSettings.UseEncryption && string.IsNullOrEmpty(Password))
			{
				Log(MethodBase.GetCurrentMethod().Name, "Encryption key has not been set");
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_031");
			}

			if (BackupPreloadedConfig.LicenseDetails != null)
			{
				SplaLicense = BackupPreloadedConfig.LicenseDetails.Spla;
				LicenseKey = BackupPreloadedConfig.LicenseDetails.LicenseKey;
			}

			SetActiveBackupLocation();

			if (BackupLocation == null)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot take a backup with a null Backup Location");
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_004");
			}

			// Must follow SetActiveBackupLocation, because the flag is matched against the chosen
			// location.
			ResetFlag = GetResetFlagBasedOnLocation(BackupLocation);

			Log(MethodBase.GetCurrentMethod().Name, "ResetFlag obtained");
			Log(MethodBase.GetCurrentMethod().Name, ResetFlag.GetLogInformation());

			BackupLocation locationToUse;

			// The retrospective records the unshared form of the location, so job history points
			// at the configured location.
			if (BackupLocationsUnshared.ContainsKey(BackupLocation))
			{
				Log(MethodBase.GetCurrentMethod().Name, $"Shared backup location {BackupLocation} found. Using unshared location {BackupLocationsUnshared[BackupLocation]} for JobHistory");
				locationToUse = BackupLocationsUnshared[BackupLocation];
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, $"{BackupLocation} is not a shared backup location. Using it for JobHistory");
				locationToUse = BackupLocation;
			}

			Job.OperationRetrospective = new BackupRetrospective
			{
				Host = HostMachine,
				BackedUpToLocation = locationToUse,
				VirtualMachine = VirtualMachine
			};

			Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

			LogConfigurationProperties();

			Log(MethodBase.GetCurrentMethod().Name, "Preparing backup location...");

			// If the pool manager cannot prepare the location, the job stops with a drive location
			// error before any provider is created.
			if (!ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, BackupLocation))
			{
				Log(MethodBase.GetCurrentMethod().Name, "Location could not be prepared");
				throw new Exception("ALTERR_DRIVELOCATION_001");
			}

			Log(MethodBase.GetCurrentMethod().Name, "Getting backup provider...");

			BackupProvider = ProviderFactory.GetIBackupProvider(HostMachine, VirtualMachine, BackupLocation, Logger, TemporaryFolderProvider.FolderPath);

			// Repair if this is not the first backup and a repair is required and repair has been permitted
			if (ResetFlag.ResetRequired && ResetFlag.ResetPermissionGranted)
			{
				// Repairs only when the flag both requires and permits a reset. The corruption
				// detail is the value that DoWork's ResetException handler stores on
				// BackupParameters.
				var repairFolder = Paths.Combine(TemporaryFolderProvider.FolderPath, "Repairs");
				FolderOp.Create(repairFolder);
				new RepositoryProvider(BackupLocation, ConfigurationProvider, repairFolder, Logger, FileAndFolderNames.V7BasePath).Repair(BackupParameters.ResetCorruptionDetail);
			}

			PrepareEncryption();

			SetVmBackupFolder();
		}

		/// <summary>
		/// Copies the dedup service details from the preloaded config; FinaliseBackupData later
		/// reads their Id for the tracked size.
		/// </summary>
		private void InitialiseDedupServiceDetails()
		{
			DedupServiceDetails = BackupPreloadedConfig.DedupServiceDetails;

			if (DedupServiceDetails == null)
			{
				Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
				Log(MethodBase.GetCurrentMethod().Name, "ID:      " + DedupServiceDetails.Id);
				Log(MethodBase.GetCurrentMethod().Name, "Address: " + DedupServiceDetails.Address);
				Log(MethodBase.GetCurrentMethod().Name, "Port:    " + DedupServiceDetails.Port);
			}
		}

		/// <summary>
		/// Builds the history manager on the VM folder. If an earlier run left an unfinished state,
		/// it rolls that back, passing false for the cancelled argument, so the new entry starts
		/// from consistent history. Needs VmBackupFolder from InitialiseLocations.
		/// </summary>
		protected void PreBackupOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Pre-backup operations");

			Logger.DebugLogFileList(VmBackupFolder, "Pre-local VM backup file list");
			Logger.DebugLogFileList(RealmDataFolder, "Pre-local Realm data file list");

			Log(MethodBase.GetCurrentMethod().Name, "Getting backup history manager");
			BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, Logger);

			var rollbackProvider = ProviderFactory.GetIRollbackProviderDedup(BackupHistoryManager, VmBackupFolder, Logger);

			if (rollbackProvider.IsRollbackRequired())
			{
				Log(MethodBase.GetCurrentMethod().Name, "Preforming rollback now...");
				rollbackProvider.PerformRollback(false);
				Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, "Rollback not required");
			}

			Log(MethodBase.GetCurrentMethod().Name, "Pre-backup operations done");
		}

		/// <summary>
		/// Loads the backup data, creating it only when FirstBackupOrPermissionGranted, and applies
		/// old-format retention. It gathers host details and builds the new history entry. It then
		/// runs the VMware capacity check and the checks that force a reset. Finally it adds the
		/// entry and commits it as IN PROGRESS while keeping the backup data locked.
		/// </summary>
		protected void PrepareBackupData()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Preparing backup data...");

			ProgressObject.CurrentSubOperationCode = "PREPARING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;

			SetProgressObject(ProgressObject);

			BackupProvider.GetAndPrepareBackupData(BackupHistoryManager, FirstBackupOrPermissionGranted);
			// Setting this right after loading lets FinaliseBackupData release the data even if a
			// later step here throws.
			gotBackupData = true;

			try
			{
				// Example: the latest successful version is at time T and RetentionDays is 14, so
				// retention runs with cutoff T minus 14 days. Any failure is only logged.
				var latestBackupHistoryEntry = BackupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, true).SingleOrDefault();
				if (latestBackupHistoryEntry != null)
				{
					var cutoffDate = latestBackupHistoryEntry.VersionTimestamp;
					PerformV6Retention(cutoffDate.AddDays(-VirtualMachine.BackupSettings.RetentionDays));
				}
			}
			catch(Exception e)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Retention Exception", e);
			}

			var computerName = "";

			if (HostMachine != null)
			{
				computerName = HostMachine.HostName;
			}

			var version = "";

			try
			{
				// An empty version string is recorded if the assembly file version cannot be read.
				version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion; // returns the release version in the AssemblyInfo.cs
			}
			catch (Exception ex)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot get product version - ProductVersion in backup history will be empty", ex);
			}

			OperatingSystemType = HostOperatingSystemType.Undefined;

			try
			{
				// For VMware, the operating system is read from the vSphere host described by
				// HostMachine; otherwise the local agent environment answers. A failure leaves
				// Undefined.
				if(Job.HostType == HostType.Vmware)
				{
					var vmwareHostEnvironmentProvider = ProviderFactory.GetVmwareHostEnvironmentProvider(Logger);

					//Important to specify HostMachine in this method because it's a vSphere host
					OperatingSystemType = vmwareHostEnvironmentProvider.GetOperatingSystem(HostMachine);
				}
				else
				{
					OperatingSystemType = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
				}
			}
			catch (Exception ex)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
			}

			var hardwareVersion = string.Empty;
			// Unlike the lookups above, this call is not wrapped in a try block, so an error here
			// fails the job.
			if (Job.HostType == HostType.Vmware)
			{
				hardwareVersion = ProviderFactory.VSphereEnvironmentProvider.GetVirtualMachineHardwareVersion(HostMachine, VirtualMachine);
			}

			// Passes the key check value only when encryption is on, and an empty string
			// otherwise. The offset is the standard offset in minutes, excluding daylight saving;
			// for example, plus 5:30 becomes 330.
			NewBackupHistoryEntry = (BackupProvider).SetUpNewBackupHistoryEntry(
				BackupParameters.BackupSourceFiles,
				BackupParameters.AdditionalExclusions,
				BackupHistoryManager,
				Job,
				BackupParameters.VersionTime,
				BackupParameters.SnapshotResult,
				BackupParameters.SnapshotMetadata,
				VirtualMachine.BackupSettings.UseEncryption ? EncKey.GenerateKeyCheckValue().ToString() : string.Empty,
				computerName,
				OperatingSystemType,
				version,
				hardwareVersion,
				TimeZoneInfo.Local.Id,
				Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
				BackupParameters.VirtualMachineState);

			// SpecifyKind marks previous timestamps as UTC without shifting their values.
			foreach (var backupFile in NewBackupHistoryEntry.Files)
			{
				//all times in utc
				if (backupFile.PreviousTimestamp.HasValue)
				{
					backupFile.PreviousTimestamp = DateTime.SpecifyKind(backupFile.PreviousTimestamp.Value, DateTimeKind.Utc);
				}
			}

			var previousSuccessfulBackupEntry = BackupProvider.PreviousSuccessfulBackupEntry;

			// The timestamp of the most recently deleted version is kept in
			// RetentionDateTimeForDtRestore.
			var mostRecentDeleted = this.BackupHistoryManager.GetMostRecentDeleted();

			if (mostRecentDeleted != null)
			{
				Log(MethodBase.GetCurrentMethod().Name, $"Setting most recent deleted timestamp as: {mostRecentDeleted.VersionTimestamp.ToLongDateString()} {mostRecentDeleted.VersionTimestamp.ToLongTimeString()}");
				RetentionDateTimeForDtRestore = mostRecentDeleted.VersionTimestamp;
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, "No deleted versions found.");
			}

			if (Job.HostType == HostType.Vmware)
			{
				// Forces a full backup for VMware disks whose capacity is now below the previous
				// version's size and that have no full-backup reason yet. For example, a previous
				// size of 100 GB with a current capacity of 80 GB gets sequence number 0 and is
				// marked modified.
				foreach (var backupFile in NewBackupHistoryEntry.Files.Where(backupFile => backupFile.OriginalDiskCapacity < backupFile.PreviousVersionFileSize).Where(backupFile => backupFile.FullBackupReason == FullBackupReason.Unknown))
				{
					// We don't probably want to check for reference history, because this means that the data could be
					// previously used for ref history (in previous serial version) and be less than previous version size
					// so our delta space calc could be wrong, a full is then needed on the next version after the health check.
					backupFile.FullBackupReason = FullBackupReason.HistoryReferenceHasInsufficientSize;
					backupFile.SequenceNumber = 0; // Must be 0 to trigger the full
					backupFile.Modified = true;
				}
			}

			// Check for changes in certain backup and versioning properties
			if (previousSuccessfulBackupEntry != null)
			{
				// Each of these four checks sets reset-required with a reason and then throws, so
				// DoWork fails the job and FinaliseBackupData stores the reason in the reset flag.
				// Switching encryption on or off and a treatment change give
				// ImmutableBackupLocation; a changed key gives EncryptionSettingsChanged. They run
				// before the entry is added, so no IN PROGRESS entry exists and FollowUpOperations
				// does not roll back.
				if (VirtualMachine.BackupSettings.UseEncryption && string.IsNullOrEmpty(previousSuccessfulBackupEntry.ECHash))
				{
					Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Encryption is on and previous EC hash is empty");
					ResetRequiredDuringNextBackup = true;
					ResetRequiredDuringNextBackupReason = ResetBackupReason.ImmutableBackupLocation;

					throw new Exception("ALTERR_BASEBACKUPCONTROLLER_006");
				}

				if (!VirtualMachine.BackupSettings.UseEncryption && !string.IsNullOrEmpty(previousSuccessfulBackupEntry.ECHash))
				{
					Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Encryption is off and previous EC hash is not empty");
					ResetRequiredDuringNextBackup = true;
					ResetRequiredDuringNextBackupReason = ResetBackupReason.ImmutableBackupLocation;

					throw new Exception("ALTERR_BASEBACKUPCONTROLLER_007");
				}

				if (VirtualMachine.BackupSettings.UseEncryption && !string.IsNullOrEmpty(previousSuccessfulBackupEntry.ECHash) && BackupProvider.CheckEcHashChange(NewBackupHistoryEntry.ECHash))
				{
					Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Detected change in EC hash!");
					ResetRequiredDuringNextBackup = true;
					ResetRequiredDuringNextBackupReason = ResetBackupReason.EncryptionSettingsChanged;

					throw new Exception("ALTERR_BASEBACKUPCONTROLLER_008");
				}

				if (BackupProvider.CheckTreatmentChange())
				{
					Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Detected change in treatment!");
					ResetRequiredDuringNextBackup = true;
					ResetRequiredDuringNextBackupReason = ResetBackupReason.ImmutableBackupLocation;

					throw new Exception("ALTERR_BASEBACKUPCONTROLLER_009");
				}
			}

			// The entry must be added before the IN PROGRESS commit below, which writes the backup
			// data with the lock kept.
			BackupHistoryManager.AddHistoryEntry(NewBackupHistoryEntry);

			//We must comit that we are starting a backup IN PROGRESS
			//In this way if we shut down while transfering data
			//Or if the backup fails showing no errors
			//The history manager will workout the status of the backup
			//And rollback if appropriate
			ProcessSetBackupData(true, true, BaseResult.InProgress);
			// Set only after the commit succeeded, so a later rollback only targets a run that was
			// actually registered.
			inProgressEntryRegistered = true;

			Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Set \"IN PROGRESS\" backup history entry as follows:");
			Log(MethodBase.GetCurrentMethod().Name, NewBackupHistoryEntry.ToString());
			Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
		}

		/// <summary>
		/// Hook called right after InitialiseParameters, before locations are resolved; the base
		/// does nothing.
		/// </summary>
		protected virtual void HandleVssResult()
		{
		}

		/// <summary>
		/// Hook called between PreBackupOperations and PrepareBackupData; the base does nothing.
		/// </summary>
		protected virtual void PlatformSpecificPreBackupCalls()
		{
		}

		/// <summary>
		/// Runs only on the success path, after MainBackupOperations; the base only switches the
		/// progress display to COMPLETING.
		/// </summary>
		protected virtual void PostBackupOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Post backup operations...");

			ProgressObject.CurrentSubOperationCode = "COMPLETING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;

			SetProgressObject(ProgressObject);
		}

		/// <summary>
		/// Hook called from DoWork's finally on every outcome, before FinaliseBackupData.
		/// </summary>
		protected virtual void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
		{
		}

		/// <summary>
		/// Hook called after FinaliseBackupData and before FollowUpOperations.
		/// </summary>
		protected virtual void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
		{
		}

		/// <summary>
		/// Runs the fixed sequence and turns each exception type into a result. The finally block
		/// then releases the key, records the main error and finalises the data, with the hooks and
		/// follow-ups around it. An exception inside the finally block turns a success into a
		/// failure. The temporary folder is disposed only after success and kept otherwise.
		/// </summary>
		protected override BaseOperationResult DoWork()
		{
			ErrorMessage mainErrorMessage = null;
			BaseOperationResult returnResult = null;
			TemporaryFolderProvider = null;

			try
			{
				Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
					"Backup Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

				StartActiveTime();

				// A job cancelled before it starts needs its own progress object, because
				// InitialiseParameters has not run; the throw leads to the Cancelled result.
				if (Job.Cancelled)
				{
					//if we haven't initialised the progress object
					ProgressObject = new BaseProgressObject
					{
						AllowAbort = false,
						AllowPause = false,
						ShowMarquee = true,
						CurrentOperationCode = "BACKUP",
						CurrentSubOperationCode = "CANCELLING"
					};

					throw new OperationCanceledException();
				}

				// Created first, because InitialiseLocations and everything after it build paths
				// under FolderPath.
				TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, "", "");

				Log(MethodBase.GetCurrentMethod().Name, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

				//This will set LicenseDetails, AllowedSnapshotTechnologies
				InitialiseParameters();

				HandleVssResult();

				InitialiseLocations();

				InitialiseDedupServiceDetails();

				CreateDataVerificationResult();

				// When AllowOperation refuses, the result is a failure carrying its message and no
				// data is touched. The finally block still runs, but with no history entry and
				// gotBackupData false, so FinaliseBackupData only builds the reset flag.
				if (!AllowOperation(HostMachine, VirtualMachine, BackupLocation,
						null, VmBackupFolder, out mainErrorMessage,
						out LastSuccessfulBackupForTimezoneCheck))
				{
					returnResult = BuildOperationResult(BaseResult.Failure);
				}
				else
				{
					PreBackupOperations();

					PlatformSpecificPreBackupCalls();

					PrepareBackupData();

					MainBackupOperations();

					PostBackupOperations();

					returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
				}
			}
			catch (ResetException exception)
			{
				// Marks reset as required with the reason from the exception detail, and stores
				// the detail on BackupParameters for a later repair.
				Log(MethodBase.GetCurrentMethod().Name, "Reset Exception", exception);

				ResetRequiredDuringNextBackup = true;
				ResetRequiredDuringNextBackupReason = exception.Detail.Reason;
				BackupParameters.ResetCorruptionDetail = exception.Detail;
				mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_029", exception), Job.ID, ErrorMessageOperationType.BackupJob);
				returnResult = BuildOperationResult(BaseResult.Failure);
			}
			catch (ControllerException exception)
			{
				// The exception brings its own error message and result type; only a top-level
				// item is added here.
				mainErrorMessage = exception.ErrorMessage;
				mainErrorMessage.AddTopLevelItem("ALTERR_BASEBACKUPCONTROLLER_016", ErrorMessageOperationType.NotSet);
				returnResult = BuildOperationResult(exception.BaseResult);
			}
			catch (JobPostponedException exception)
			{
				// A postponed job is reported with a warning icon, and FollowUpOperations passes
				// the postponed state to the rollback.
				mainErrorMessage = exception.ErrorMessage;
				returnResult = BuildOperationResult(BaseResult.Postponed, true);
			}
			catch (OperationCanceledException)
			{
				mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_017"), Job.ID, ErrorMessageOperationType.BackupJob, ErrorMessageSeverity.Warning, true);
				returnResult = BuildOperationResult(BaseResult.Cancelled, true);
			}
			catch (Exception exception)
			{
				// Uses code 030 when a recovery action was taken and 018 otherwise, and records
				// whether a network drop occurred for the event log check.
				var exceptionToLogAndDisplay = new Exception(
					OperationHelpers.WasRecoveryActionTaken(exception) ? "ALTERR_BASEBACKUPCONTROLLER_030" : "ALTERR_BASEBACKUPCONTROLLER_018",
					exception);

				Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", exceptionToLogAndDisplay);

				mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exceptionToLogAndDisplay, Job.ID, ErrorMessageOperationType.BackupJob);
				returnResult = BuildOperationResult(BaseResult.Failure);
				networkDropErrorDetected = OperationHelpers.WasNetworkDropErrorDetected(exception);
				Log(
					MethodBase.GetCurrentMethod().Name,
					(networkDropErrorDetected ? "Network" : "No network") + " drop errors detected");
			}
			finally
			{
				try
				{
					// The derived key is cleared whatever the outcome.
					if (EncKey != null)
					{
						EncKey.Clear();
						EncKey = null;
					}

					if (mainErrorMessage != null)
					{
						//when we have a dbcontext
						//when constructing the error message
						//in the specific controller
						//we will have the values
						//however in the event of unhandled exception
						//bubbling up and passing error message based on logger context
						//we cannot guarantee that the vm will be in the context
						mainErrorMessage.HostGuid = Job.HostId ?? "";
						// Identity fields are filled from the job, because a message built from an
						// unhandled exception may lack them.
						mainErrorMessage.HostName = Job.HostName ?? "";
						mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
						mainErrorMessage.VmName = Job.VmName ?? "";

						Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
						AddErrorMessage(mainErrorMessage, false);
					}

					// The order matters: release, then finalise the data, then the platform
					// follow-up, then rollback, retention and the event scan.
					PlatformSpecificReleaseOperations(returnResult);
					FinaliseBackupData(returnResult, mainErrorMessage);
					PlatformSpecificFollowUpOperations(returnResult);
					FollowUpOperations(returnResult);

					if (ProgressObject != null)
					{
						ProgressObject.CurrentSubOperationCode = "COMPLETED";
						SetProgressObject(ProgressObject);
					}

					// The temporary folder is disposed only on success, so its contents remain
					// after a failure.
					if (TemporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
					{
						TemporaryFolderProvider.Dispose();
					}

					if (!string.IsNullOrEmpty(VmBackupFolder) && !string.IsNullOrEmpty(RealmDataFolder))
					{
						Logger.DebugLogFileList(VmBackupFolder, "Post-local VM backup file list");
						Logger.DebugLogFileList(RealmDataFolder, "Post-local Realm data file list");
					}
				}
				catch (Exception exception)
				{
					// An error here is logged as the main exception if the run had succeeded, and
					// that success is rebuilt as a failure.
					Log(MethodBase.GetCurrentMethod().Name,
						(returnResult != null && returnResult.JobResult == BaseResult.Success)
							? "MAIN EXCEPTION: Adding error message encountered in finally block:"
							: "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", null);

					var finallyException = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_019", exception), Job.ID, ErrorMessageOperationType.BackupJob);
					AddErrorMessage(finallyException, false);

					if (returnResult != null && returnResult.JobResult == BaseResult.Success)
					{
						returnResult = BuildOperationResult(BaseResult.Failure);
					}
				}
				finally
				{
					Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Backup Controller");

					if (returnResult != null)
					{
						Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + returnResult.JobResult);
					}
				}
			}

			Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
			return returnResult;
		}

		/// <summary>
		/// Attaches one updated reset flag to a backup result and finishes the history entry with
		/// sizes, durations and errors. It then saves the entry, fills total protected size, and
		/// writes the backup data without relocking it. Any error is reported under code 014 and
		/// turns a success into a failure on the same result object, which is not rebuilt.
		/// </summary>
		protected void FinaliseBackupData(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null)
		{
			Log(MethodBase.GetCurrentMethod().Name, "Finalising and unlocking BackupData");
			
			try
			{
				try
				{
					var resultAsBackup = returnResult as BackupOperationResult;
					if (resultAsBackup != null)
					{
						// Cleared first, so each run contributes exactly one flag.
						resultAsBackup.UpdatedResetFlags.Clear();

						resultAsBackup.LocationUsed = BackupLocationsUnshared.ContainsKey(BackupLocation) ? BackupLocationsUnshared[BackupLocation] : BackupLocation;

						if (returnResult.JobResult == BaseResult.Success)
						{
							// A successful run records that a backup exists and clears the
							// required, permitted and forced states.
							var aResetFlag = CreateResetFlag(
								HostMachine.ClusterId,
								VirtualMachine.VirtualMachineSystemId,
								resultAsBackup.LocationUsed,
								true,
								false,
								ResetBackupReason.Unknown,
								false,
								false);

							Log(MethodBase.GetCurrentMethod().Name, "Updated Reset Flag for successful backup:");
							Log(MethodBase.GetCurrentMethod().Name, aResetFlag.GetLogInformation());

							resultAsBackup.UpdatedResetFlags.Add(aResetFlag);
						}
						else
						{
							// A failed run keeps the earlier taken, permission and force states
							// and adds this run's reset requirement. Example: the earlier flag has
							// BackupTaken true and permission false, and this run hits a key
							// change. The new flag has ResetRequired true with reason
							// EncryptionSettingsChanged, so later runs open the repository without
							// creating it until permission is granted.
							var aResetFlag = CreateResetFlag(
								HostMachine.ClusterId,
								VirtualMachine.VirtualMachineSystemId,
								resultAsBackup.LocationUsed,
								ResetFlag != null && ResetFlag.BackupTaken,
								ResetRequiredDuringNextBackup,
								ResetRequiredDuringNextBackupReason,
								ResetFlag != null && ResetFlag.ResetPermissionGranted,
								ResetFlag != null && ResetFlag.ForceReset);

							Log(MethodBase.GetCurrentMethod().Name, "Updated Reset Flag for failed backup:");
							Log(MethodBase.GetCurrentMethod().Name, aResetFlag.GetLogInformation());

							resultAsBackup.UpdatedResetFlags.Add(aResetFlag);
						}
					}
				}
				catch (Exception exception)
				{
					Log(MethodBase.GetCurrentMethod().Name, "CANNOT BUILD RESET FLAG", exception);
				}

				// Without an entry or a manager there is nothing to finalise. If the manager
				// exists and the backup data was loaded, the data is written once more without the
				// lock and the method returns.
				if (NewBackupHistoryEntry == null || BackupHistoryManager == null)
				{
					if (BackupHistoryManager != null && gotBackupData)
					{
						//If we unsure we haven't got backup data
						//If we have build a valid object but gotBackupData = false;
						//PreviousCdpData can be overwritten to null
						//Only reset the lock if we have a valid object.
						//To clarify NewBackupHistoryEntry = null, BackupHistoryManager= valid => Unlock();
						//NewBackupHistoryEntry = null, BackupHistoryManager= null => exception is thrown
						ProcessSetBackupData(false);
					}

					Log(MethodBase.GetCurrentMethod().Name, "Returning from finalise backup due to null references");
					return;
				}

				if (mainErrorMessage != null)
				{
					// The main error is stored base64-encoded in the history entry.
					NewBackupHistoryEntry.ErrorMessageEncoded = ErrorMessageHandler.ConvertToBase64String(new List<ErrorMessage> { mainErrorMessage });
				}

				// will be reset to failed in case of failed verification for this backup version
				if (returnResult.JobResult == BaseResult.Success)
				{
					// Only success is written here; other outcomes keep the status the entry
					// already has.
					NewBackupHistoryEntry.BackupResult = BaseResult.Success;
				}

				// NB: V7 sizes do not include CBT files, which do add a small 10-20 MB in size
				// NB: Reference size will NOT included decrypted size, decryption not supported in V7
				returnResult.TotalVmSourceSize = NewBackupHistoryEntry.OriginalSize;
				// These sums skip config files and non-updated files. Example: updated disks with
				// deltas of 3 GB and 1 GB, plus an updated config file, give 4 GB. Each value is
				// stored in both the entry and the result.
				returnResult.OriginalSizeProcessed = NewBackupHistoryEntry.DeltaSize = NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.DeltaSize);
				returnResult.TreatedSizeProcessed = NewBackupHistoryEntry.TransmittedSize = NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.TransmittedSize);
				returnResult.UncompressedWrittenData = NewBackupHistoryEntry.UncompressedWrittenData = NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.UncompressedWrittenData);

				try
				{
					// Disk size and free space are best effort; a failure is only traced.
					returnResult.DiskFreeSpace = ProviderFactory.DriveProvider.GetFreeSpace(BackupLocation, out var diskSize);
					returnResult.DiskSize = diskSize;
				}
				catch (Exception exception)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed getting disk size / free space", exception);
				}

				if (returnResult.JobResult == BaseResult.Success)
				{
					try
					{
						returnResult.DedupEnabled = VirtualMachine.BackupSettings.DedupEnabled;
					}
					catch (Exception exception)
					{
						Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed getting dedup enabled", exception);
					}

					try
					{
						// The tracked size is read only on success, from a repository opened with
						// the short lock timeout.
						var repo = CreateRepositoryProvider(FileMode.Open, (Deadline)ConfigurationProvider.DedupFileLockShortTimeout);
						returnResult.TotalSize = repo.GetTrackedSize(RepositoryProvider.BackupPartitionType.Realm, DedupServiceDetails.Id, Job.Entity.EntityType);
					}
					catch (Exception exception)
					{
						Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed getting BackupLocationTrackedSize", exception);
					}
				}

				NewBackupHistoryEntry.ActiveDuration = TimeSpan.FromSeconds(returnResult.ActiveDuration);
				NewBackupHistoryEntry.TotalDuration = TimeSpan.FromSeconds(returnResult.TotalDuration);
				// A result without an end time stores MinValue.
				NewBackupHistoryEntry.EndTime = returnResult.TimeEnded ?? DateTime.MinValue;

				try
				{
					if (returnResult is BackupOperationResult)
					{
						Log(MethodBase.GetCurrentMethod().Name, "CBT validation: " +
						    ((BackupOperationResult)returnResult).CbtBackupStatus + ", " +
						    ((BackupOperationResult) returnResult).CbtValidationStatus);
					}
				}
				catch (Exception exception)
				{
					Log(MethodBase.GetCurrentMethod().Name, "Cannot log CBT validation status", exception);
				}

				// An empty ID means the entry was never stored, so it is added; otherwise the
				// stored entry is updated.
				if (string.IsNullOrEmpty(NewBackupHistoryEntry.ID))
				{
					BackupHistoryManager.AddHistoryEntry(NewBackupHistoryEntry);
				}
				else
				{
					BackupHistoryManager.UpdateHistoryEntry(NewBackupHistoryEntry);
				}

				returnResult.PopulateTotalProtectedVmDataSizeInResult(BackupHistoryManager, Logger);

				// Verification data is written only for a success. The lock flag is false, so the
				// data is not locked again.
				ProcessSetBackupData(false, returnResult.JobResult == BaseResult.Success, returnResult.JobResult);

				Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Set FINAL backup history entry as follows:");
				Log(MethodBase.GetCurrentMethod().Name, NewBackupHistoryEntry.ToString());
				Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
			}
			catch (Exception exception)
			{
				// Reported under code 014; a successful result object is switched to Failure here
				// rather than rebuilt.
				var finallyException = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_014", exception), Job.ID, ErrorMessageOperationType.BackupJob);
				Log(MethodBase.GetCurrentMethod().Name, (returnResult != null && returnResult.JobResult == BaseResult.Success) ? "MAIN EXCEPTION: Adding SetBackupData error message:" : "ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:", exception);
				AddErrorMessage(finallyException, false);

				if (returnResult != null && returnResult.JobResult == BaseResult.Success)
				{
					returnResult.JobResult = BaseResult.Failure;
				}
			}
		}

		/// <summary>
		/// Rolls back a failed run that registered an entry, applies retention after success, and
		/// scans the event log on every outcome. Scan results can add warnings and a post-operation
		/// flag to the result.
		/// </summary>
		protected void FollowUpOperations(BaseOperationResult returnResult)
		{
			Log(MethodBase.GetCurrentMethod().Name, "Follow up operations...");

			if (returnResult.JobResult != BaseResult.Success)
			{
				//if we havent registered the backup as in progress
				//don't try and rollback as the config is invalid
				//and will cause further exceptions

				if (inProgressEntryRegistered)
				{
					//Rollback
					try
					{
						Log(MethodBase.GetCurrentMethod().Name, "Performing rollback on failed backup");

						var rollbackProvider = ProviderFactory.GetIRollbackProviderDedup(BackupHistoryManager, VmBackupFolder, Logger);

						Log(MethodBase.GetCurrentMethod().Name, "Performing rollback now...");
						// The rollback is told whether the run was cancelled or postponed.
						rollbackProvider.PerformRollback(returnResult.JobResult == BaseResult.Cancelled, returnResult.JobResult == BaseResult.Postponed);
						Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");

						inProgressEntryRegistered = false;
					}
					catch (Exception exception)
					{
						Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: Adding extra rollback error message:", exception);

						// A rollback error is recorded as a lock-release error without a job ID;
						// the run's result is left as it is.
						var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exception, "",
							ErrorMessageOperationType.ReleaseLock, ErrorMessageSeverity.Error);
						AddErrorMessage(errorMessage, false);
					}
				}
			}

			// The cutoff is measured from the new version's timestamp. On success
			// NewBackupHistoryEntry is already set, because BuildOperationResult counted its
			// files.
			if (returnResult.JobResult == BaseResult.Success)
			{
				var cutoffDate = NewBackupHistoryEntry.VersionTimestamp;
				PerformV6Retention(cutoffDate.AddDays(-VirtualMachine.BackupSettings.RetentionDays));
			}

			// Scan failures are only traced, so both values stay zero.
			var eventsAttError = 0U;
			var totalSuspiciousRecords = 0L;
			try
			{
				eventsAttError = ScanEventLog(out totalSuspiciousRecords);
			}
			catch (Exception ex)
			{
				Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Event log scanning failed", ex);
			}

			// Needs both conditions, delayed-write events and a network drop seen by this run,
			// before warning and setting the NetworkDropErrorsDetected bit.
			if (eventsAttError > 0U && networkDropErrorDetected)
			{
				// Network drop errors only relevant to network locations
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
					"Event log indicates delayed write failed errors and network drops were detected");

				var delayedWriteFailedEx = new Exception("ALTERR_BASEBACKUPCONTROLLER_032");
				var delayedWriteFailedMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
					delayedWriteFailedEx, Job.ID, ErrorMessageOperationType.BackupJob);
				delayedWriteFailedMessage.Severity = ErrorMessageSeverity.Warning;
				AddErrorMessage(delayedWriteFailedMessage, false);
				returnResult.PostOperationFlag |= BaseOperationResult.PostOperationFlags.NetworkDropErrorsDetected;
			}

			// Only a successful run gets this warning; the count includes delayed-write records
			// too.
			if (totalSuspiciousRecords > 0L && returnResult.JobResult == BaseResult.Success)
			{
				// Only warn about suspicious event log records when a backup succeeds, otherwise the error messages are a bit hard to interpret
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
					$"Event log indicates suspicious {totalSuspiciousRecords} errors.");

				var suspiciousEx = new Exception("ALTERR_BASEBACKUPCONTROLLER_033");
				var suspiciousMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
					suspiciousEx, Job.ID, ErrorMessageOperationType.BackupJob);
				suspiciousMessage.Severity = ErrorMessageSeverity.Warning;
				AddErrorMessage(suspiciousMessage, false);
			}
		}

		/// <summary>
		/// Scan the local VM host's event log for warnings or errors indicative of data corruption
		/// </summary>
		/// <param name="totalSuspiciousRecords">Number of suspicious records found</param>
		/// <returns>Records found indicating the delayed write failed NTFS error</returns>
		// http://www.symantec.com/business/support/index?page=content&id=TECH71875
		private uint ScanEventLog(out long totalSuspiciousRecords)
		{
			// Queries events since the job started. On any match it traces each record as XML and
			// inserts all of them under the job ID in the events database, inside one transaction.
			// The out value counts every match; the return value is the provider's tally for the
			// delayed-write group.
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Scanning event log");

			var queryProvider = ProviderFactory.EventLogQueryProvider;

			var queryParameters = new EventLogQueryParameters
			{
				EventFilters = SuspiciousEvents,
				DateFrom = Job.OperationTime // Only interested in events that occurred after the start of the job
			};

			// ToArray lets the matches be counted and enumerated twice without querying again.
			var events = queryProvider.GetLogEvents(queryParameters, out var groupingTotals).ToArray();
			if (events.Any())
			{
				totalSuspiciousRecords = events.Length;
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
					$"Found {totalSuspiciousRecords} suspicious records, including {groupingTotals[DelayedWriteFailedGrouping]} delayed write failed records");

				foreach (var eventRecord in events)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Suspicious record: " + eventRecord.ToXml());
				}

				var eventsDatabasePath = Paths.Combine(ConfigurationProvider.VerificationFolder,
					FileAndFolderNames.OsEventsDbFilename);
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Saving records to " + eventsDatabasePath);

				using (var database = new EventsDatabase(eventsDatabasePath, Logger))
				{
					database.Open(FileMode.OpenOrCreate);

					using (var unitOfWork = database.StartTransaction())
					{
						foreach (var eventRecord in events)
						{
							database.Insert(Job.ID, eventRecord);
						}

						unitOfWork.Commit();
					}
				}

				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Saved");
			}
			else
			{
				totalSuspiciousRecords = 0L;
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "No suspicious records found");
			}

			return groupingTotals[DelayedWriteFailedGrouping];
		}

		/// <summary>
		/// Skips retention when settings are missing, RetentionDays is below 1, the location is
		/// shared, or the folder does not exist. Otherwise it runs the retention provider in its
		/// own temporary folder, which is disposed afterwards. Only runs that kept history entries
		/// are added to RetentionResults. Every error is traced and swallowed, so retention never
		/// fails a backup.
		/// </summary>
		private void PerformV6Retention(DateTime cutoffDate)
		{
			try
			{
				if (VirtualMachine.BackupSettings == null || VirtualMachine.BackupSettings.RetentionDays < 1)
				{
					Log(MethodBase.GetCurrentMethod().Name, $"V6 Retention is not going to run");
					return;
				}

				if (BackupLocation.IsLannotoShared())
				{
					Log(MethodBase.GetCurrentMethod().Name, $"V6 Retention is not supported for backup locations using Lannoto shares");
					return;
				}

				// The folder path comes from the location, host and VM rather than from the
				// selected realm.
				var v6VmBackupFolder = ProviderFactory.BackupPathProviderV7.GetBackupFolderPath(BackupLocation, HostMachine, VirtualMachine);
				Log(MethodBase.GetCurrentMethod().Name, $"Calculated V6 VmBackupFolder path as {v6VmBackupFolder}");

				if (!FolderOp.Exists(v6VmBackupFolder))
				{
					Log(MethodBase.GetCurrentMethod().Name, $"V6 Backup folder does not exist. Retention is not going to run");
					return;
				}

				Log(MethodBase.GetCurrentMethod().Name, $"V6 retention cutoff date calculated to {cutoffDate}");
				
				using (var temporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider())
				{
					var retentionProvider =
						ProviderFactory.GetIRetentionProvider(v6VmBackupFolder, temporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName,
							Logger);

					var retResults = retentionProvider.PerformRetention(cutoffDate, true);

					if (retResults != null)
					{
						if (retResults.MaintainedBackupHistoryEntries != null && retResults.MaintainedBackupHistoryEntries.Any())
						{
							Log(MethodBase.GetCurrentMethod().Name, $"Adding Maintained Backup History Entries to RetentionResults");
							
							RetentionResults.Add(retResults);
						}

						foreach (var post in retResults.MaintainedFiles)
						{
							Log(MethodBase.GetCurrentMethod().Name, $"File Maintained - {post.BackupFile.File} : {post.BackupFile.Operation}");
						}

						foreach (var b in retResults.MaintainedBackupHistoryEntries)
						{
							Log(MethodBase.GetCurrentMethod().Name, $"History Entry Maintained - {b.VersionTimestamp}");
						}
					}
				}
			}
			catch(Exception e)
			{
				Logger.Trace(MethodBase.GetCurrentMethod().Name, "V6 Retention Error - ", e);
			}
		}

		#region Helper Methods

		/// <summary>
		/// Reads everything a backup needs in one unit of work: the VM and host, dedup details,
		/// diagnostics globals, the verified licence, the encryption key and the reset flags.
		/// Diagnostics fall back to false and an empty contact if any global is missing. A licence
		/// failure leaves LicenseDetails null instead of failing the job.
		/// </summary>
		public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider,
			IConfigurationProvider configurationProvider, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
		{
			var preloadedConfig = new BackupPreloadedConfig();
			var logLabel = MethodBase.GetCurrentMethod().Name;
			logProvider.Trace(logLabel, "Getting configuration data in PreloadedConfig");

			var lastBackupVersion = BackupVersioningProvider.GetLastBackupVersionFormat(config, job);

			using (var context = config.DbContext)
			{
				using (var uow = context.CreateUnitOfWork(true))
				{
					preloadedConfig.VirtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId);
					preloadedConfig.HostMachine = uow.Hosts.Get(job.HostId);

					//Get the Dedup Service Details
					preloadedConfig.DedupServiceDetails = dedupProvider.GetDedupServiceDetails(profileFolderProvider, logProvider);

					try
					{
						preloadedConfig.SubmitDiagnosticData = uow.Globals.GetState("CBT_GatherDiagnostics");
						preloadedConfig.SendAutoErrorReport = uow.Globals.GetState("CBT_SendAutoErrorReport");
						preloadedConfig.ContactDetails = uow.Globals.Get("CBT_DiagnosticsEmail").Value;
					}
					catch (Exception ex)
					{
						// assume false
						preloadedConfig.SubmitDiagnosticData = false;
						preloadedConfig.SendAutoErrorReport = false;
						preloadedConfig.ContactDetails = "";

						logProvider.Trace(logLabel,
							"Failed to get SubmitDiagnosticData global.  We will default the setting to false.",
							ex);
					}

					//Get the Lannoto license info if available
					try
					{
						preloadedConfig.LicenseDetails = uow.Licenses.Get(preloadedConfig.VirtualMachine.LicenseId);
						// Only a licence with an edition is verified, and the verified details
						// then replace the stored ones.
						if (preloadedConfig.LicenseDetails != null &&
						    preloadedConfig.LicenseDetails.Edition != LicenseKeyEdition.None)
						{
							LicenseDetails actualLicenseDetails = null;
							CannotUseLicenseKeyReason reason = default;
							licensingProvider.VerifyLicenseKey(preloadedConfig.LicenseDetails.SignedLicenseKey,
								preloadedConfig.LicenseDetails.Deactivated, preloadedConfig.LicenseDetails.DeactivationDate, ref actualLicenseDetails, ref reason);
							preloadedConfig.LicenseDetails = actualLicenseDetails;
						}
					}
					catch (Exception e)
					{
						//NULL it =>  will treat user as gratis as default and vm_primaryBackupIsKeyTimeExpired will be checked 
						preloadedConfig.LicenseDetails = null;
						logProvider.Trace(logLabel,
							"Failed to get license details.  For now we will NULL the key only.", e);
					}

					preloadedConfig.DownloadId = licensingProvider.DownloadId;

					// Key order: the VM override, then the host override, then the master key. For
					// example, an empty VM override and a set host override use the host key.
					preloadedConfig.EncryptionKey = preloadedConfig.VirtualMachine.EncryptionKeyOverride;
					if (string.IsNullOrEmpty(preloadedConfig.EncryptionKey))
					{
						preloadedConfig.EncryptionKey = preloadedConfig.HostMachine.EncryptionKeyOverride;
					}

					if (string.IsNullOrEmpty(preloadedConfig.EncryptionKey))
					{
						preloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
					}

					var clusterVmIdentifier = new ClusterVmIdentifier
					{
						ClusterId = preloadedConfig.HostMachine.ClusterId,
						VirtualMachineSystemId = job.VirtualMachineSystemId
					};

					var resetFlagsList = uow.ResetFlags.Get(clusterVmIdentifier);

					preloadedConfig.ResetFlags = new List<ResetFlag>();

					// Keeps only primary V7 flags, the same shape that CreateResetFlag writes.
					foreach (var aReflection in resetFlagsList
						.Where(resetFlag => resetFlag.IsPrimaryLocation &&
						                    resetFlag.LastBackupVersionFormat == BackupVersionFormat.V7))
					{
						preloadedConfig.ResetFlags.Add(aReflection);
					}
				}
			}

			logProvider.Trace(logLabel, "Configuration data retrieved to PreloadedConfig");
			return preloadedConfig;
		}

		/// <summary>
		/// Replaces locations with matching IDs, compared case-insensitively, in the override and
		/// in the VM's primary pool of the job's parameters and preloaded config. Only replaced
		/// locations are saved; a location matching both is listed twice. The casts throw if the
		/// job holds other types.
		/// </summary>
		public static void SetShareableBackupLocations(Job job, IConfig config, IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
		{
			var logLabel = MethodBase.GetCurrentMethod().Name;
			logProvider.Trace(logLabel, "Updating local locations with shared details and saving them to config");

			var localBackupLocationsList = new List<LocalBackupLocation>();

			// Modify operation parameters
			var backupParameters = ((BackupParameters)job.OperationParameters);

			//Modify preloaded config
			var backupPreloadedConfig = ((BackupPreloadedConfig)job.PreloadedConfig);
			// ReSharper disable PossibleInvalidCastException

			foreach (var anUpdatedBackupLocation in updatedBackupLocations)
			{
				if (backupParameters.BackupLocationOverride != null && backupParameters.BackupLocationOverride.ID.Equals(anUpdatedBackupLocation.ID, StringComparison.OrdinalIgnoreCase) )
				{
					backupParameters.BackupLocationOverride = anUpdatedBackupLocation;
					localBackupLocationsList.Add(anUpdatedBackupLocation);
				}

				for (var i = 0; i < (backupPreloadedConfig.VirtualMachine.PrimaryRepositoryPool).BackupLocations.Count; i++)
				{
					var currentBackupLocation = backupPreloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[i];
					if (anUpdatedBackupLocation.ID.Equals(currentBackupLocation.ID, StringComparison.OrdinalIgnoreCase))
					{
						backupPreloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[i] = anUpdatedBackupLocation;
						localBackupLocationsList.Add(anUpdatedBackupLocation);
						// Stops at the first pool entry with this ID.
						break;
					}
				}
			}
			// ReSharper restore PossibleInvalidCastException
			using (var context = config.DbContext)
			{
				using (var uow = context.CreateUnitOfWork())
				{
					uow.BackupLocations.SetSharingDetails(localBackupLocationsList);
					uow.SaveChanges();
				}
			}
		}

		/// <summary>
		/// Upserts all reset flags in one unit and saves; a failure there reaches the caller. Agent
		/// status is then written in a separate unit, only with a VM database ID and a status other
		/// than Unknown, and its failures are only traced.
		/// </summary>
		public static void SetConfigurationData(IConfig config, List<ResetFlag> resetFlags, string virtualMachineDbId, VssAgentStatus vssAgentStatus, ILogProvider logProvider)
		{
			var logLabel = MethodBase.GetCurrentMethod().Name;
			logProvider.Trace(logLabel, "Setting configuration data");

			using (var context = config.DbContext)
			{
				using (var uow = context.CreateUnitOfWork())
				{
					foreach (var resetFlag in resetFlags)
					{
						uow.ResetFlags.Upsert(resetFlag);
					}

					uow.SaveChanges();
				}
			}

			logProvider.Trace(logLabel, "Updated Reset Flags");

			try
			{
				if (String.IsNullOrEmpty(virtualMachineDbId))
				{
					logProvider.Trace(logLabel,
						$"Won't update VSS Agent Status because vm details are empty");
				}
				else if(vssAgentStatus == VssAgentStatus.Unknown)
				{
					logProvider.Trace(logLabel,
						$"Won't update VSS Agent Status because it is set as Unknown");
				}
				else
				{
					logProvider.Trace(logLabel, $"Setting vssAgentStatus to {vssAgentStatus} for VM DB ID {virtualMachineDbId}");

					using (var context = config.DbContext)
					{
						using (var uow = context.CreateUnitOfWork())
						{
							uow.VirtualMachines.UpdateVirtualMachineAgentStatus(virtualMachineDbId, vssAgentStatus);
							uow.SaveChanges();
						}
					}

					logProvider.Trace(logLabel, "Updated VSS Agent Status");
				}
			}
			catch (Exception ex)
			{
				logProvider.Trace(logLabel, "Failed to update VSS Agent Status", ex);
			}

			logProvider.Trace(logLabel, "Configuration data saved to Config");
		}

		public static void ShareLocations(ISmbProvider smbProvider, BasePreloadedConfig preloadedConfig, ILogProvider logProvider)
		{
		}

		/// <summary>
		/// An override in the parameters wins. Otherwise the VM's primary pool must hold at least
		/// one location and no server location, and the pool manager picks the active one.
		/// </summary>
		private void SetActiveBackupLocation()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Getting active location from sub agent");

			if (BackupParameters.BackupLocationOverride == null)
			{
				//backup location from Config
				Log(MethodBase.GetCurrentMethod().Name, "No backup location override - get active location from Config");

				if (VirtualMachine.PrimaryRepositoryPool == null ||
					VirtualMachine.PrimaryRepositoryPool.BackupLocations == null ||
					VirtualMachine.PrimaryRepositoryPool.BackupLocations.Count == 0)
				{
					Log(MethodBase.GetCurrentMethod().Name,
						"No backup location set for this VM - primary backup must be aborted");
					throw new Exception("ALTERR_BASEBACKUPCONTROLLER_026");
				}

				if (VirtualMachine.PrimaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
				{
					//This can't happen but just in case.
					Log(MethodBase.GetCurrentMethod().Name, "ServerBackupLocation detected - this is not supported for primary backup");
					throw new Exception("ALTERR_BASEBACKUPCONTROLLER_015");
				}

				BackupLocation = ProviderFactory.BackupLocationPoolManager.GetActiveLocation(ProviderFactory.DriveProvider,
					Logger, VirtualMachine.PrimaryRepositoryPool);
			}
			else
			{
				//backup location from Preloaded Config Override
				Log(MethodBase.GetCurrentMethod().Name,
					"Backup location override - get active location from Paramaters");
				BackupLocation = BackupParameters.BackupLocationOverride;
			}
		}

		/// <summary>
		/// Leaves EncKey null when encryption is off, so realm selection then receives no key.
		/// Otherwise it derives an AES-256-CBC key from the password with the pepper and the
		/// parameters passed here.
		/// </summary>
		private void PrepareEncryption()
		{
			if (!VirtualMachine.BackupSettings.UseEncryption)
			{
				return;
			}

			if (string.IsNullOrEmpty(Password))
			{
				throw new InvalidOperationException("VM has encryption enabled but no password was supplied");
			}

			EncKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256Cbc, Password, Constants.DedupPwdPepper, 100000);
		}

		/// <summary>
		/// Skipped when the parameters ask for it or an override file exists under the profile's
		/// override folder. Otherwise it estimates the required space and lets the backup provider
		/// check it against the licence edition.
		/// </summary>
		protected void CheckFreeSpace(SourceDescriptor[] sourceDescriptors)
		{
			/* Check for the existence of the override file and do not check for enough space if it exists*/
			if (BackupParameters.FreeSpaceOverride || FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping free space check due to override file");
				return;
			}

			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking free space on primary");

			var requiredSpace = Estimate.StorageSpaceRequired(sourceDescriptors, true, true, true, Logger);

			BackupProvider.CheckFreeSpace(requiredSpace, BackupPreloadedConfig.LicenseDetails.Edition);

			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Done free space on primary");
		}

		/// <summary>
		/// Opens a repository on the current location using the temporary folder, so
		/// TemporaryFolderProvider must already be set.
		/// </summary>
		protected RepositoryProvider CreateRepositoryProvider(FileMode fileMode, Deadline deadline)
		{
			var repository = new RepositoryProvider(BackupLocation, ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger, FileAndFolderNames.V7BasePath);
			repository.Open(fileMode, deadline);
			return repository;
		}

		/// <summary>
		/// One deadline covers opening and realm selection, bounding their total wait. The
		/// repository is created only when FirstBackupOrPermissionGranted. Otherwise the VM must
		/// already exist in it, and its health is checked in both cases before the VM and data
		/// folders are read.
		/// </summary>
		private void SetVmBackupFolder()
		{
			//Deadline for clearing stale lock and doing stuff and checking the return
			var lockDeadline = new Deadline(ConfigurationProvider.DedupFileLockShortTimeout);

			Log(MethodBase.GetCurrentMethod().Name, (FirstBackupOrPermissionGranted ? "Opening or creating" : "Opening") + " repo provider");
			//Open or create depending on reset required or not
			var repository = CreateRepositoryProvider(FirstBackupOrPermissionGranted ? FileMode.OpenOrCreate : FileMode.Open, lockDeadline);

			if(BackupPreloadedConfig.DedupServiceDetails == null)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Dedup Service Details are null");
				throw new Exception("ALTERR_BASEBACKUPCONTROLLER_028");
			}

			var realmSelector = new RealmSelector
			{
				DedupServiceId = BackupPreloadedConfig.DedupServiceDetails.Id,
				Compression = ConfigurationProvider.CompressionAlgorithm,
				EncryptionKey = EncKey
			};

			// With dedup off, the cluster and VM IDs are added to the selector alongside the
			// service ID, compression and key.
			if (!VirtualMachine.BackupSettings.DedupEnabled)
			{
				realmSelector.ClusterId = Job.ClusterId;
				realmSelector.VmId = Job.VirtualMachineSystemId;
			}

			repository.SelectRealm(realmSelector, FirstBackupOrPermissionGranted, lockDeadline);
			// The selected realm ID is also written into the job retrospective.
			RealmId = repository.SelectedRealmId;
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Selected realm: " + RealmId);

			((BackupRetrospective) Job.OperationRetrospective).RealmId = RealmId;

			if (!FirstBackupOrPermissionGranted)
			{
				repository.CheckVmExists(null, HostMachine.ClusterId, VirtualMachine.VirtualMachineSystemId);
			}

			repository.CheckVmHealth(
				null,
				HostMachine.ClusterId,
				VirtualMachine.VirtualMachineSystemId);

			VmBackupFolder = repository.SelectedRealmPathProvider.GetVmFolder(null, HostMachine.ClusterId, VirtualMachine.VirtualMachineSystemId);
			RealmDataFolder = repository.SelectedRealmPathProvider.DataFolder;

			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated VM backup folder as: " + VmBackupFolder);
		}

		/// <summary>
		/// Logs host and VM settings; the encryption key overrides are logged only as a comparison
		/// with the empty string, never as values.
		/// </summary>
		private void LogConfigurationProperties()
		{
			var SubType = MethodBase.GetCurrentMethod().Name;

			Log(SubType, "Host: " + HostMachine.HostName);
			Log(SubType, "AutoBackupAllVms: " + HostMachine.AutoBackupAllVms);
			Log(SubType, "EncryptionKeyOverride: " + (HostMachine.EncryptionKeyOverride != ""));
			Log(SubType, "HostAddress: " + HostMachine.HostAddress);
			Log(SubType, "HostLabel: " + HostMachine.HostLabel);
			Log(SubType, "HostName: " + HostMachine.HostName);
			Log(SubType, "HostType: " + HostMachine.HostType);
			Log(SubType, "HostPrimaryRepositoryPool: " + (HostMachine.PrimaryRepositoryPool == null ? "null" : HostMachine.PrimaryRepositoryPool.PoolLabel));
			Log(SubType, "HostSecondaryRepositoryPool: " + (HostMachine.SecondaryRepositoryPool == null ? "null" : HostMachine.SecondaryRepositoryPool.PoolLabel));
			Log(SubType, "");
			Log(SubType, "Virtual machine: " + VirtualMachine.VirtualMachineName);
			Log(SubType, "BackupSettings: " + VirtualMachine.BackupSettings);
			Log(SubType, "EncryptionKeyOverride: " + (VirtualMachine.EncryptionKeyOverride != ""));
			Log(SubType, "Host: " + VirtualMachine.HostId);
			Log(SubType, "LastKnowNodeCache: " + VirtualMachine.LastKnowNodeCache);
			Log(SubType, "VmPrimaryRepositoryPool: " + (VirtualMachine.PrimaryRepositoryPool == null ? "null" : VirtualMachine.PrimaryRepositoryPool.PoolLabel));
			Log(SubType, "VmSecondaryRepositoryPool: " + ((VirtualMachine.SecondaryRepositoryPools == null || !VirtualMachine.SecondaryRepositoryPools.Any()) ? "null" : string.Join(",", VirtualMachine.SecondaryRepositoryPools.Select(x => "'" + x.PoolLabel + "'-'" + x.ID + "'"))));
			Log(SubType, "VirtualMachineName: " + VirtualMachine.VirtualMachineName);
			Log(SubType, "VirtualMachineSystemId: " + VirtualMachine.VirtualMachineSystemId);
			Log(SubType, "VirtualMachineType: " + VirtualMachine.VirtualMachineType);
		}
		#endregion
	}
}
