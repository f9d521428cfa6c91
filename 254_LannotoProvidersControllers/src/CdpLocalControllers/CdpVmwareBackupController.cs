/*
 * Runs a VMware virtual machine backup for a CDP local controller in two phases. The pre-backup
 * phase creates the VMware provider, starts a session keep-alive timer, settles changed block
 * tracking (CBT) for every disk, asks the guest for a shadow copy and lists the disks plus the
 * configuration file as sources. The main phase picks a CBT decision and change list per modified
 * disk, builds one source descriptor per disk, runs a primary backup inside a store session and
 * records statistics, replication mapping and retention. The release phase stops the timer and
 * completes the guest and VMware side according to the shadow copy result. Fields carry state
 * between the phases: diskCbtStatus feeds HandleCbtLogic, backupTypeDecisions and CbtChangeLists
 * feed GetSourceDescriptors, and guestOperationDetails drives the keep-alive and release steps.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.BackupAgents;
using ControllerException = Lannoto.Contracts.Data.Controllers.ControllerException;
using JobPostponedException = Lannoto.Contracts.Data.Controllers.JobPostponedException;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vmware;
using static Lannoto.Contracts.Data.Vmware.GuestHelper;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using MoreLinq.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations.Backup;
using DedupProgressEventArgs = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.DedupProgressEventArgs;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
	/// <summary>
	/// Fills the platform hooks of CdpBaseBackupController for VMware. Fields written by
	/// PlatformSpecificPreBackupCalls (the provider, per-disk CBT status, guest operation details)
	/// are read later by MainBackupOperations and PlatformSpecificReleaseOperations, so the
	/// pre-backup hook has to run first.
	/// </summary>
	public class CdpVmwareBackupController : CdpBaseBackupController
	{
		/// <summary>
		/// Equals 131072 and is passed as the last argument to each GetChangedBlocks call in
		/// PopulateChangedBlocks.
		/// </summary>
		private const long CbtSummaryMapLimit = 128 * 1024;

		/// <summary>
		/// Set in PlatformSpecificPreBackupCalls; every VMware call in this class goes through it,
		/// so nothing that uses it may run before that method.
		/// </summary>
		private IVmwareBackupProvider vmwareBackupProvider;
		/// <summary>
		/// Holds the empty VmConfigFile made by CreateConfig, which is attached to the
		/// configuration entry in GetBackupSourceFiles.
		/// </summary>
		private VmConfigFile configFile;
		/// <summary>
		/// Created inside PerformVmwareVss; stays null if that method fails before the creation
		/// call, which is why the keep-alive and release code check it for null.
		/// </summary>
		private IVmwareGuestHelperProvider guestHelperProvider;
		/// <summary>
		/// Outcome of PerformShadowCopy; null until then. Its Result decides the consistency type,
		/// whether the keep-alive pings the guest, and which release calls run.
		/// </summary>
		private OperationDetails guestOperationDetails;
		/// <summary>
		/// Keyed by the file name of the store path built from each disk UUID, the same name
		/// HandleCbtLogic later looks up as BackupFileName. SortedList.Add throws on a duplicate
		/// key, so two disks mapping to one name would fail. The field is not readonly because the
		/// error path replaces the whole list.
		/// </summary>
		private SortedList<string, BackupCbtStatus> diskCbtStatus = new SortedList<string, BackupCbtStatus>();
		/// <summary>
		/// One decision per modified disk, keyed by BackupFileName. Because Add throws on
		/// duplicates, HandleGetChangedBlocksFailed clears the list before writing new decisions.
		/// </summary>
		private readonly SortedList<string, CbtDecision> backupTypeDecisions = new SortedList<string, CbtDecision>();
		private readonly BackupAgentStartupConfiguration backupAgentStartupConfiguration;
		/// <summary>
		/// Read from the CBT reset flag stored at the backup location. The first backup clears it,
		/// and it also steers HandleGetChangedBlocksFailed between postponing the job and falling
		/// back to legacy decisions.
		/// </summary>
		private bool resetCbtFlagFileFound = false;
		/// <summary>
		/// Starts as the agent status from the backup settings and is replaced by a live query only
		/// when log truncation is on.
		/// </summary>
		private VssAgentStatus agentStatus;
		/// <summary>
		/// Created by StartSessionTimer and stopped only by SafeStopSessionTimer during release.
		/// </summary>
		private Timer esxiSessionKeepAliveTimer;
		/// <summary>
		/// One value per GetSourceDescriptors call, shared by the process data of every disk in
		/// that call.
		/// </summary>
		private string vddkLogFileIdentifier;
		/// <summary>
		/// The VM configuration text from LoadConfig, handed to replication in
		/// AddReplicationVersion.
		/// </summary>
		private string vmwareVmConfiguration;

		/// <summary>
		/// Fetched from optionsManager on every access, not cached.
		/// </summary>
		protected IVmwareControllerOptions VmwareControllerOptions { get => optionsManager.GetOption<IVmwareControllerOptions>(); }

		/// <summary>
		/// Hands the shared dependencies to the base class and keeps only the backup agent startup
		/// configuration, whose VDDK version numbers and service node go into each disk's process
		/// data in GetSourceDescriptors.
		/// </summary>
		public CdpVmwareBackupController(Job job,
				IProviderFactory providerFactory,
				IDriveSharing driveSharing,
				IReplicationDataTransmitterFactory replicationDataTransmitterFactory,
				BackupAgentStartupConfiguration backupAgentStartupConfiguration,
				ILogProvider logProvider)
			: base(job, providerFactory, driveSharing, replicationDataTransmitterFactory, logProvider)
		{
			this.backupAgentStartupConfiguration = backupAgentStartupConfiguration;
		}

		/// <summary>
		/// Asks the VMware host environment provider for the operating system of HostMachine.
		/// </summary>
		protected override HostOperatingSystemType GetHostOperatingSystemType() => ProviderFactory.GetVmwareHostEnvironmentProvider(Logger).GetOperatingSystem(HostMachine);

		/// <summary>
		/// Returns one entry per non-null disk, in input order, followed by one configuration
		/// entry; null disks are skipped without error. For example, two disks give three entries.
		/// The configuration entry's Key is ConfigPath, which the later filters compare against to
		/// keep it out of every per-disk step.
		/// </summary>
		private List<BackupSourceFile> GetBackupSourceFiles(IEnumerable<Vmdk> virtualDisks)
		{
			var mi = MethodBase.GetCurrentMethod();
			Log(mi, "Getting backup source files");
			var output = new List<BackupSourceFile>();

			foreach (var virtualDisk in virtualDisks)
			{
				if (virtualDisk != null)
				{
					Log(mi, "Adding: " + virtualDisk.Uuid + " (" + virtualDisk.Filename + " / Key = " + virtualDisk.Key + ")");

					// SourcePath is the store path derived from the UUID, and VssPath carries the
					// raw UUID; the HandleCbtLogic lookups rely on the file name of that same
					// derived path.
					output.Add(new BackupSourceFile
					{
						SourcePath = BackupProviderSbl.GetVmdkPath(virtualDisk.Uuid),
						PlatformPath = virtualDisk.Filename,
						VssPath = virtualDisk.Uuid,
						IsVmConfigFile = false,
						Key = virtualDisk.Key,
						DiskCapacity = virtualDisk.DiskCapacity,
						ChangeId = virtualDisk.ChangeId,
						DataStore = virtualDisk.Datastore
					});
				}
			}

			Log(mi, "Adding config file");
			// Has no disk fields; it carries the VmConfigFile instance instead and is marked with
			// IsVmConfigFile.
			output.Add(new BackupSourceFile
			{
				SourcePath = Paths.Combine(FileAndFolderNames.ConfigPath, FileAndFolderNames.ConfigFile),
				Key = FileAndFolderNames.ConfigPath,
				VmConfigFile = configFile,
				IsVmConfigFile = true
			});

			return output;
		}

		/// <summary>
		/// Writes the provider's VM configuration stream to the backup location through the open
		/// store session, tagged "VMW" and encrypted with SblEncKey. MainBackupOperations calls it
		/// only after SetupBackupSession.
		/// </summary>
		private void SaveConfigSbl(IStoreBackupSession storeBackupSession)
		{
			var mi = MethodBase.GetCurrentMethod();
			Log(mi, "Saving config...");

			using (var stream = vmwareBackupProvider.GetVirtualMachineConfigStream())
			{
				// Rewinds so the whole stream is written no matter where the provider left its
				// position.
				stream.Position = 0;
				storeBackupSession.SaveVmConfigFileToBackupLocation(stream, "VMW", false, SblEncKey);
			}

			Log(mi, "Config Saved");
		}

		/// <summary>
		/// Keeps the configuration as a string for replication. It runs after the shadow copy, so
		/// it reads the configuration at that point.
		/// </summary>
		private void LoadConfig()
		{
			var mi = MethodBase.GetCurrentMethod();

			Log(mi, "Loading config...");

			vmwareVmConfiguration = vmwareBackupProvider.GetVirtualMachineConfigString();

			Log(mi, "Config Loaded");
		}

		/// <summary>
		/// Copies the guest agent log archive into the guest log folder under the log parent
		/// folder. Every failure, including an empty path, is only logged, so this method never
		/// stops a backup.
		/// </summary>
		private void SaveGuestLogFiles(string logFilePath)
		{
			var mi = MethodBase.GetCurrentMethod();

			try
			{
				// Throwing here sends an empty path straight to the catch below, which logs it and
				// skips the copy.
				if (string.IsNullOrEmpty(logFilePath))
				{
					throw new ArgumentNullException();
				}

				// Name is the timestamp extension without its first character, then the VM name,
				// then the last four characters of the system id, with ".zip" added. An id shorter
				// than four characters makes Substring throw, and the catch below turns that into
				// a log line with no copy.
				var filename = ProviderFactory.PathTimestampProvider.GetDateTimeExtension(Job.OperationTime).Substring(1);
				filename += "_" + Job.VmName + "_" + Job.VirtualMachineSystemId.Substring(Job.VirtualMachineSystemId.Length - 4) + ".zip";

				var localDestination = Paths.Combine(Path.Combine(ProviderFactory.ProfileFolderProvider.LogFolderParent, FileAndFolderNames.GuestLogFolder), filename);

				// Overwriting lets a repeated run for the same operation time replace the earlier
				// archive.
				FileOp.SafeCopy(logFilePath, localDestination, overwrite: true);
			}
			catch (Exception e)
			{
				Log(mi, "Cannot get Guest Agent log files!", e);
			}
		}

		/// <summary>
		/// Requests a guest shadow copy and turns the result into snapshot result, metadata,
		/// version time, consistency type and warnings in BackupParameters. Any exception,
		/// including the one thrown for an unlisted result, becomes a Failure snapshot result and a
		/// ControllerException.
		/// </summary>
		private void PerformVmwareVss()
		{
			var mi = MethodBase.GetCurrentMethod();
			string logFilePath = default;

			try
			{
				ProgressObject.CurrentSubOperationCode = ProgressDescription.SubOperationWord.SHADOW_COPY;
				SetProgressObject(ProgressObject);
				Log(mi, "PERFORMING VSS...");

				Log(mi, "Getting Vmware guest provider...");
				// The helper gets the guest credentials and the temporary folder, and reuses
				// vmwareBackupProvider, so that provider must already exist.
				guestHelperProvider = ProviderFactory.GetVmwareGuestHelperProvider(HostMachine, VirtualMachine, vmwareBackupProvider, BackupPreloadedConfig.GuestCredentials, TemporaryFolderProvider.FolderPath, Logger);

				Log(mi, "Calling PerformSnapshot");
				agentStatus = VirtualMachine.BackupSettings.VssAgentStatus;
				Log(mi, "Current status of agent from Backup Settings = " + agentStatus);
				Log(mi, "Truncate logs set to: " + VirtualMachine.BackupSettings.TruncateLogs);
				// The live service check happens only when truncation is wanted; its status is
				// also copied to the base AgentStatus.
				if (VirtualMachine.BackupSettings.TruncateLogs)
				{
					agentStatus = guestHelperProvider.CheckServiceStatus(out var serviceStatusEx);
					Log(mi, "Guest helper returned agent status of: " + agentStatus);
					AgentStatus = agentStatus;
					if (serviceStatusEx != null)
					{
						Log(mi, "Guest helper returned exception", serviceStatusEx);
					}
				}

				// Truncation is requested only when the settings ask for it and the agent reports
				// Installed; for example, TruncateLogs true with a NotInstalled status passes
				// false.
				guestHelperProvider.PerformShadowCopy(VirtualMachine.BackupSettings.TruncateLogs && agentStatus == VssAgentStatus.Installed,
					VirtualMachine.BackupSettings.SkipVss, out logFilePath, out guestOperationDetails);

				Log(mi, "Perform snapshot returned: " + guestOperationDetails.Result);

				// On Success and TimeZoneMismatch the guest logs are not saved here; for those
				// results, release saves the log file returned by BackupComplete instead.
				if ((guestOperationDetails.Result != OperationResult.TimeZoneMismatch && guestOperationDetails.Result != OperationResult.Success) && !string.IsNullOrEmpty(logFilePath))
				{
					SaveGuestLogFiles(logFilePath);
				}

				switch (guestOperationDetails.Result)
				{
					// Both results are treated as application-consistent and keep the backup
					// components document as snapshot metadata.
					case OperationResult.Success:
					case OperationResult.GuestAgentFailure:
						// Application consistent snapshot, all good.
						BackupParameters.SnapshotResult = SnapshotResult.Success;
						BackupParameters.SnapshotMetadata = guestOperationDetails.BackupComponentsDocument;
						BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
						SnapshotConsistencyType = BackupHistoryConsistencyType.ApplicationConsistent;
						break;
					// Application-consistent, with a warning only when a guest error came back or
					// truncation was requested; the truncation case also sets VssAgentError on the
					// message.
					case OperationResult.FallbackSuccessfulNoTruncate:
						// We took app-consistent snapshot but the user chose to skip truncation, add a warning.
						BackupParameters.SnapshotResult = SnapshotResult.Success;
						BackupParameters.SnapshotMetadata = guestOperationDetails.BackupComponentsDocument;
						BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
						Log(mi, "Adding VSS warning..");
						if (guestOperationDetails.LannotoError != null)
						{
							BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_851", guestOperationDetails.LannotoError), Job.ID);
							AddErrorMessage(BackupParameters.SnapshotErrorMessage);
							WarningIcon = true;
						}
						else if (VirtualMachine.BackupSettings.TruncateLogs)
						{
							BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_852"), Job.ID);
							BackupParameters.SnapshotErrorMessage.VssAgentError = true;
							AddErrorMessage(BackupParameters.SnapshotErrorMessage);
							WarningIcon = true;
						}

						SnapshotConsistencyType = BackupHistoryConsistencyType.ApplicationConsistent;
						break;
					// Crash-consistent with a warning that wraps the guest error.
					case OperationResult.TimeZoneMismatch:
						BackupParameters.SnapshotResult = SnapshotResult.CrashConsistent;
						BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
						BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_853", guestOperationDetails.LannotoError), Job.ID);
						AddErrorMessage(BackupParameters.SnapshotErrorMessage);
						WarningIcon = true;
						SnapshotConsistencyType = BackupHistoryConsistencyType.CrashConsistent;
						break;
					// Crash-consistent with a warning that wraps the VMware Tools error.
					case OperationResult.VmwareToolsFailed:
						BackupParameters.SnapshotResult = SnapshotResult.CrashConsistent;
						BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
						BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_854", guestOperationDetails.VmwareToolsError), Job.ID);
						AddErrorMessage(BackupParameters.SnapshotErrorMessage);
						WarningIcon = true;
						SnapshotConsistencyType = BackupHistoryConsistencyType.CrashConsistent;
						break;
					// Crash-consistent. A warning is added unless SkipVss is set; in that case the
					// snapshot result is raised to Success, because a crash-consistent snapshot
					// was requested.
					case OperationResult.FallbackSuccessful:
						BackupParameters.SnapshotResult = SnapshotResult.CrashConsistent;
						BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
						if (!VirtualMachine.BackupSettings.SkipVss)
						{
							Log(mi, "Adding VSS warning..");
							if (guestOperationDetails.VmwareToolsError != null)
							{
								BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_855", guestOperationDetails.VmwareToolsError), Job.ID);
							}
							else
							{
								BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_856", guestOperationDetails.LannotoError), Job.ID);
							}
							AddErrorMessage(BackupParameters.SnapshotErrorMessage);
							WarningIcon = true;
						}
						else
						{
							Log(mi, "User selected Crash-Consistent - not issuing warning.");
							BackupParameters.SnapshotResult = SnapshotResult.Success;
						}
						SnapshotConsistencyType = BackupHistoryConsistencyType.CrashConsistent;
						break;
					// Any other result throws the exception supplied with the details, which the
					// catch below converts into a failure.
					default:
						throw guestOperationDetails.CrashConsistentException;
				}

				// Drops sub-second precision and relabels the value as UTC without converting it;
				// for example, 10:15:30.750 becomes 10:15:30 with Kind Utc.
				BackupParameters.VersionTime = new DateTime(BackupParameters.VersionTime.Year, BackupParameters.VersionTime.Month, BackupParameters.VersionTime.Day, BackupParameters.VersionTime.Hour, BackupParameters.VersionTime.Minute, BackupParameters.VersionTime.Second, DateTimeKind.Utc);
			}
			catch (Exception ex)
			{
				// Applies to every failure in the method, so the snapshot result is Failure
				// whenever a ControllerException leaves here.
				BackupParameters.SnapshotResult = SnapshotResult.Failure;
				BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_858", ex), Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Error);
				throw new ControllerException(Lannoto.Contracts.Data.Controllers.BaseResult.Failed, BackupParameters.SnapshotErrorMessage);
			}
		}

		/// <summary>
		/// The order matters: the provider and keep-alive timer come first, CBT is settled before
		/// the shadow copy is requested, and the version time exists before BackupTimestamp and the
		/// time zone check read it. The disks are read again after the snapshot to build the source
		/// list.
		/// </summary>
		protected override void PlatformSpecificPreBackupCalls()
		{
			var mi = MethodBase.GetCurrentMethod();

			Log(mi, "Starting platform specific calls...");
			vmwareBackupProvider = ProviderFactory.GetVmwareBackupProvider(Logger, HostMachine, VirtualMachine, VmwareControllerOptions);
			// Started as soon as the provider exists, so long pre-backup work keeps the host
			// session alive.
			StartSessionTimer();

			Log(mi, "Got Vmware backup provider, checking CBT status...");

			HandlePreliminarlyCbtLogic();
			PerformVmwareVss();

			// Copies the time set by PerformVmwareVss, already truncated to whole seconds.
			BackupDescriptor.BackupTimestamp = BackupParameters.VersionTime;

			PostVssTimeZoneCheck();
			CreateConfig();
			LoadConfig();

			Log(mi, "Getting virtual disks...");

			// Called with true here and with false in HandlePreliminarlyCbtLogic.
			var virtualDisks = vmwareBackupProvider.GetVirtualDisksAndConvertToVmdks(true);
			var virtualDisksAsList = virtualDisks as IList<Vmdk> ?? virtualDisks.ToList();
			// A VM with no disks ends the backup with an error before any source list is built.
			if (virtualDisks == null || !virtualDisksAsList.Any())
			{
				Log(mi, "NO VIRTUAL DISKS TO BACKUP WERE FOUND");
				throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_016");
			}

			// The returned list ends with the configuration entry.
			BackupParameters.BackupSourceFiles = GetBackupSourceFiles(virtualDisksAsList);

			Log(mi, "BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " + BackupParameters.VersionTime.ToLongTimeString());
			Log(mi, "BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);
			Log(mi, "BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count);
			foreach (var backupFile in BackupParameters.BackupSourceFiles)
			{
				Log(mi, "BackupSourceFile: path: " + backupFile.SourcePath);
				Log(mi, "BackupSourceFile: platform path: " + backupFile.PlatformPath);
			}
		}

		/// <summary>
		/// Each call replaces configFile with a fresh empty instance.
		/// </summary>
		private void CreateConfig()
		{
			configFile = new VmConfigFile();
		}

		/// <summary>
		/// Fills diskCbtStatus with one entry per disk and, at most once per VM, enables or
		/// reenables CBT (cbtReadyForVm guards this). On any error every disk is marked
		/// CbtUnavailable and, except on the first backup or for one specific code, a warning is
		/// raised.
		/// </summary>
		private void HandlePreliminarlyCbtLogic()
		{
			var mi = MethodBase.GetCurrentMethod();
			Log(mi, "Entered method");
			// Materialised once, so the error path below loops over the same disks as the main
			// path.
			var virtualDisks = vmwareBackupProvider.GetVirtualDisksAndConvertToVmdks(false);
			Log(mi, "Got list of disks");
			var vmdks = virtualDisks as Vmdk[] ?? virtualDisks.ToArray();

			foreach (var vmdk in vmdks)
			{
				Log(mi, "VMDK: " + vmdk.Uuid);
				// Runs outside the try, so a disk without a UUID ends the backup instead of
				// falling back to CbtUnavailable.
				if (string.IsNullOrEmpty(vmdk.Uuid))
				{
					throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_859");
				}
			}

			var cbtReadyForVm = false;
			// A failed or missing download reads as false.
			resetCbtFlagFileFound = CbtResetFileFlag();

			var esx_8_0_2_Issue = false;
			// With no earlier successful backup recorded (DateTime.MinValue), this counts as the
			// first backup.
			var firstBackup = LastSuccessfulBackupForTimezoneCheck == DateTime.MinValue;

			try
			{
				Log(mi, "Reenable required = " + resetCbtFlagFileFound);
				// On the first backup any pending reset flag is cleared, CBT is reenabled (asking
				// for it to stay on only when both CbtEnabled and AutoEnableCbt are set), and
				// cbtReadyForVm stops the per-disk code from enabling it again.
				if (firstBackup)
				{
					Log(mi, "This is the first backup - reset CBT to prevent previous occurrences of 128GB boundary bug");
					if (resetCbtFlagFileFound)
					{
						Log(mi, "Setting pending reset file to false");
						resetCbtFlagFileFound = false;
						SetCbtResetFileFlag(false);
					}
					cbtReadyForVm = true;
					vmwareBackupProvider.ReenableCbt(VirtualMachine.BackupSettings.CbtEnabled && VirtualMachine.BackupSettings.AutoEnableCbt);
					Log(mi, "Done");
				}
				else
				{
					// The disk expansion check runs only for backups that have history to compare
					// against.
					esx_8_0_2_Issue = CheckEsx_8_0_2_Bug(vmdks);
				}

				// If the disk backups are not configured to use CBT, mark the disk as disabled and exit
				if (!VirtualMachine.BackupSettings.CbtEnabled)
				{
					// Every disk is marked CbtUserDisabled and the method returns before any
					// per-disk support check.
					Log(mi, "CBT is disabled by user, marking all disks as disabled");
					foreach (var vmdk in vmdks)
					{
						Log(mi, "Processing " + vmdk.Uuid);
						var path = Path.GetFileName(BackupProviderSbl.GetVmdkPath(vmdk.Uuid)) ?? "";
						diskCbtStatus.Add(path, BackupCbtStatus.CbtUserDisabled);
					}
					return;
				}

				// Per disk: unsupported gives CbtNotSupported, enabled gives CbtAvailable, and
				// disabled gives either one EnableCbt call or CbtUnavailable. With three disabled
				// disks and auto-enable on, the first disk triggers EnableCbt and is marked
				// CbtAvailable; the other two reach CbtUnavailable because cbtReadyForVm is
				// already true.
				foreach (var vmdk in vmdks)
				{
					var path = Path.GetFileName(BackupProviderSbl.GetVmdkPath(vmdk.Uuid)) ?? "";
					Log(mi, "Checking VMDK with UUID: " + vmdk.Uuid + " (Key = " + vmdk.Key + ", PlatformPath = " + vmdk.Filename + ")");
					if (!vmwareBackupProvider.IsCbtSupported(vmdk.Uuid))
					{
						Log(mi, "CBT is not supported for this disk");
						diskCbtStatus.Add(path, BackupCbtStatus.CbtNotSupported);
						continue;
					}

					Log(mi, "Cbt is supported for this disk");

					if (vmwareBackupProvider.IsCbtEnabled(vmdk.Uuid))
					{
						Log(mi, "Cbt is enabled for this disk");
						diskCbtStatus.Add(path, BackupCbtStatus.CbtAvailable);

						// A pending reset flag or a detected host issue causes a single reenable
						// for the whole VM, and the stored flag is cleared only after that call
						// succeeds.
						if ((resetCbtFlagFileFound || esx_8_0_2_Issue) && !cbtReadyForVm)
						{
							cbtReadyForVm = true;

							Log(mi, "Attempting reenable for this VM");
							vmwareBackupProvider.ReenableCbt(true);
							Log(mi, "Reenable succeeded");
							SetCbtResetFileFlag(false);
						}

						continue;
					}

					if (!cbtReadyForVm && VirtualMachine.BackupSettings.AutoEnableCbt)
					{
						cbtReadyForVm = true;

						Log(mi, "Trying to enable CBT for VM");
						vmwareBackupProvider.EnableCbt();
						Log(mi, "Enable succeeded");
						diskCbtStatus.Add(path, BackupCbtStatus.CbtAvailable);
						continue;
					}

					// Missing CBT is not reported on the first backup.
					if (!firstBackup)
					{
						AddCbtWarning(new Exception("ALTERR_VMWARECBT_800"));
					}

					diskCbtStatus.Add(path, BackupCbtStatus.CbtUnavailable);
				}
			}
			catch (Exception e)
			{
				Log(mi, "Exception while handling preliminary CBT logic", e);
				// Reset CBT status as we don't know what its state is...
				diskCbtStatus = new SortedList<string, BackupCbtStatus>();
				foreach (var vmdk in vmdks)
				{
					var path = Path.GetFileName(BackupProviderSbl.GetVmdkPath(vmdk.Uuid)) ?? "";
					diskCbtStatus.Add(path, BackupCbtStatus.CbtUnavailable);
				}

				// This code is matched by message prefix and reported whether or not this is the
				// first backup.
				if (e.Message.StartsWith("ALTERR_VMWARECBT_805"))
				{
					AddCbtWarning(new Exception("ALTERR_VMWARECBT_805"));
				}
				else if (!firstBackup)
				{
					// cbtReadyForVm tells whether an enable or reenable had already been attempted
					// when the failure happened.
					if (cbtReadyForVm)
					{
						// We've attempted to enable CBT for this VM but it's still disabled
						AddCbtWarning(new Exception("ALTERR_VMWARECBT_801"));
					}
					else
					{
						// CBT is disabled for this VM and we're not configured to enable it, so add a CBT VSS warning
						AddCbtWarning(new Exception("ALTERR_VMWARECBT_802"));
					}
				}
			}

			Log(mi, "Exiting method");
		}

		/// <summary>
		/// Applies only when the host version string is exactly "8.0.2". Each disk's capacity is
		/// compared with the OriginalDiskCapacity of the file in the latest history entry whose
		/// name contains the disk UUID, and the method returns true on the first difference; for
		/// example, 100 GiB before and 120 GiB now gives true. No history gives false.
		/// </summary>
		private bool CheckEsx_8_0_2_Bug(Vmdk[] vmdks){
			var mi = MethodBase.GetCurrentMethod();

			var hypervisorVersion = ProviderFactory.GetVmwareHostEnvironmentProvider(Logger).GetOsVersion(HostMachine).Item3;
			if (hypervisorVersion == "8.0.2"){
				Log(mi, "Host version: " + hypervisorVersion + " detected. Check if disk was expanded");
				var lastDisks = BackupHistoryManager.GetLatestHistoryEntries(1, true).FirstOrDefault()?.Files;
				if (lastDisks != null){
					foreach (var vmdk in vmdks){
						// A disk with no file in the earlier backup was added since then, so it has
						// no former capacity to compare and is skipped.
						var formerDisk = lastDisks.FirstOrDefault(disk => disk.BackupFileName.Contains(vmdk.Uuid));
						// A disk with no matching earlier file cannot be compared, so it never
						// triggers a reset on its own.
						if (formerDisk == null) continue;
						var formerDiskCapacity = formerDisk.OriginalDiskCapacity;
						if (vmdk.DiskCapacity != formerDiskCapacity){
							Log(mi, $"Disk was expanded, was: {formerDiskCapacity} and now: {vmdk.DiskCapacity} We need to reset the CBT and do a full scan.");
							return true;
						}
					}
				}
				Log(mi, "Disk was not expanded. ");
			}
			return false;
		}

		/// <summary>
		/// Downloads the reset flag file for the entity and reads it as a JSON boolean; any
		/// exception, such as a missing file or bad content, gives false.
		/// </summary>
		private bool CbtResetFileFlag()
		{
			var queryOperation = StoreQueryOperationWrapper.Component;

			using (var stream = new MemoryStream())
			{
				var cfd = new CustomFileDescriptor(FileAndFolderNames.CbtResetFlag, stream);
				try
				{
					queryOperation.DownloadEntityCustomFileFromBackupLocation(Entity, cfd, cancellationTokenSource.Token);
					stream.Position = 0;
					// The rewind is needed because the download leaves the position at the end of
					// the written data.
					return JsonSerializerHelper.DeserializeFromStream<bool>(stream);
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Stores the flag as a JSON boolean in the entity's custom file. Unlike the read, errors
		/// propagate to the caller.
		/// </summary>
		private void SetCbtResetFileFlag(bool value)
		{
			var queryOperation = StoreQueryOperationWrapper.Component;

			using (var stream = new MemoryStream())
			{
				JsonSerializerHelper.SerializeToStream(value, stream);
				// Rewinds so the save reads the serialized value from the start.
				stream.Position = 0;

				var cfd = new CustomFileDescriptor(FileAndFolderNames.CbtResetFlag, stream);
				queryOperation.SaveEntityCustomFileToBackupLocation(Entity, cfd, cancellationTokenSource.Token);
				stream.Close();
			}
		}

		/// <summary>
		/// Adds at most one CBT warning per run, guarded by AddedCbtWarning; later calls are
		/// ignored even when their inner exception differs.
		/// </summary>
		private void AddCbtWarning(Exception innerEx)
		{
			if (AddedCbtWarning) return;
			AddedCbtWarning = true;
			AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARECBT_001", innerEx), Job.ID));
			WarningIcon = true;
		}

		/// <summary>
		/// Reads the change list for one disk since changesetToUse and stores it in CbtChangeLists
		/// under the disk's SourceFilePath; the value "*" requests the active areas. On success it
		/// returns true with activeAreasSize either measured or -1 for unknown. On failure it
		/// returns false with an exception whose code depends on AutoEnableCbt.
		/// </summary>
		private bool PopulateChangedBlocks(BackupFile backupFile, string changesetToUse, bool activeAreasSupported, out bool activeAreasFailed, out Exception outEx, out long activeAreasSize)
		{
			var mi = MethodBase.GetCurrentMethod();
			outEx = null;
			activeAreasFailed = false;
			activeAreasSize = -1;

			try
			{
				Log(mi, "Populating changed blocks for: " + backupFile.BackupFileName + " with changeset to use = " + changesetToUse + " (active areas" + (activeAreasSupported ? "" : " not") + " supported)");

				// A second read of the active areas is needed only for an incremental changeset;
				// when the changeset already is "*", the first loop measures the size itself.
				var extendedLogging = !string.IsNullOrEmpty(changesetToUse) && changesetToUse != "*" && activeAreasSupported;

				if (activeAreasSupported && !extendedLogging)
				{
					Log(mi, "Calculating active area size immediately");
					// Starting at 0 rather than -1 makes the first loop add up block lengths; for
					// example, blocks (0, 4096) and (8192, 4096) give 8192.
					activeAreasSize = 0;
				}

				Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().Name, mi.Name), "Logging all CBT changes and active areas");
				try
				{
					var total = 0;
					var changeListForReplication = new SortedList<long, long>();
					var activeListForReplication = new SortedList<long, long>();
					var text = new StringBuilder();
					text.Append("Logging changes since: + " + changesetToUse);
					foreach (var changedBlock in vmwareBackupProvider.GetChangedBlocks(backupFile.BackupFileName, changesetToUse, CbtSummaryMapLimit))
					{
						// Flushes the log text about every 10000 characters so one entry does not
						// grow without limit.
						if (text.Length > 10000)
						{
							text.AppendLine();
							text.Append("\t<continued>");
							Log(mi, text.ToString());
							text.Clear();
							text.Append("Continued");
						}

						total++;
						text.AppendLine();
						text.Append("\t").Append(changedBlock.Offset).Append(", ").Append(changedBlock.Length);
						

						// SortedList rejects a repeated offset; that exception reaches the outer
						// catch and makes the method return false.
						changeListForReplication.Add(changedBlock.Offset, changedBlock.Length);
						
						if (activeAreasSize >= 0)
						{
							activeAreasSize += changedBlock.Length;
						}
					}

					// The replication manager may rewrite the list in place; the new total is
					// logged only when it reports a change.
					if (replicationSourceManager.RecoveryFileCbt(backupFile.SourceFilePath, ref changeListForReplication,backupFile.OriginalSize))
					{
						var testChanges = changeListForReplication.Sum(x => x.Value);
						Log(mi, $"Updated total changes : {testChanges}");
					}


					if (total == 0 && changesetToUse == "*")
					{
						text.AppendLine();
						text.Append("\tNo active areas - file is empty");
					}

					text.AppendLine();
					text.Append("\tCompleted adding ").Append(total).Append(" changes");
					Log(mi, text.ToString());

					if (extendedLogging)
					{
						text.Clear();
						text.Append("Logging active areas and calculating active area size");

						try
						{
							// Restarts the count, since the first loop did not measure active
							// areas when extended logging is on.
							activeAreasSize = 0;
							foreach (var changedBlock in vmwareBackupProvider.GetChangedBlocks(backupFile.BackupFileName, "*", CbtSummaryMapLimit))
							{
								if (text.Length > 10000)
								{
									text.AppendLine();
									text.Append("\t<continued>");
									Log(mi, text.ToString());
									text.Clear();
									text.Append("Continued");
								}

								text.AppendLine();
								text.Append("\t").Append(changedBlock.Offset).Append(", ").Append(changedBlock.Length);

								activeAreasSize += changedBlock.Length;

								// Active areas are collected for replication only when this is the
								// first replication version.
								if (replicationSourceManager.IsFirstVersion())
								{
									activeListForReplication.Add(changedBlock.Offset, changedBlock.Length);

									if (replicationSourceManager.RecoveryFileCbt(backupFile.SourceFilePath, ref activeListForReplication,backupFile.OriginalSize))
									{
										var testActive = activeListForReplication.Sum(x => x.Value);
										Log(mi, $"Updated total changes : {testActive}");
									}
								}
							}

							text.AppendLine();
							text.Append("\tCompleted adding changes");
							Log(mi, text.ToString());
						}
						catch (Exception e)
						{
							var message = "Failed to get active areas for logging purposes. Ignoring the error, there are no repercussions.";
							Logger.TraceWarning(this, mi, message, e);
							activeAreasFailed = true;
							activeAreasSize = -1;
						}
					}

					// When active areas were collected, they replace the changed blocks as the
					// list sent to replication for this disk.
					if (activeListForReplication.Count != 0)
					{
						Log(mi, "This is a first version for replication with active areas. Sending active areas to replication.");
						CbtChangeLists.Add(backupFile.SourceFilePath, activeListForReplication);
					}
					else
					{
						Log(mi, "Sending changed blocks to replication.");
						CbtChangeLists.Add(backupFile.SourceFilePath, changeListForReplication);
					}
				}
				finally
				{
					Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().Name, mi.Name), "Finished logging all CBT changes and active areas");
				}

				Log(mi, "Returning");
				return true;
			}
			catch (Exception e)
			{
				Log(mi, "Cannot get changed blocks for VMDK with UUID: " + backupFile.BackupFileName, e);

				// The exception code differs with AutoEnableCbt and is passed to
				// HandleGetChangedBlocksFailed for the warning.
				if (VirtualMachine.BackupSettings.AutoEnableCbt)
				{
					outEx = new Exception("ALTERR_VMWARECBT_803", e);
				}
				else
				{
					outEx = new Exception("ALTERR_VMWARECBT_804", e);
				}

				activeAreasSize = -1;
				return false;
			}
		}

		/// <summary>
		/// Either postpones the job by throwing, after storing the reset flag so the next run
		/// reenables CBT, or downgrades every modified disk to a legacy decision. For example, with
		/// force false, auto-enable on, no flag found and no earlier CBT postponement, the job is
		/// postponed; on a later failure with the flag found, the legacy path runs.
		/// </summary>
		private void HandleGetChangedBlocksFailed(bool force, bool firstBackup, Exception innerEx)
		{
			var mi = MethodBase.GetCurrentMethod();
			Log(mi, "Handling failure of get changed blocks. Force = " + force);
			Log(mi, "Auto-enable CBT = " + VirtualMachine.BackupSettings.AutoEnableCbt);
			Log(mi, "CBT reset flag file found = " + resetCbtFlagFileFound);
			Log(mi, "Job Postponed Reason = " + Job.PostponedReason);

			// We've either forced a reset or we're not set to auto-enable CBT, so we either need to create the reset flag or let the job
			// continue and let it know we need to use real data without active areas.
			if (force || (VirtualMachine.BackupSettings.AutoEnableCbt && !resetCbtFlagFileFound && Job.PostponedReason != PostponedReason.DueToFailedGettingCbt))
			{
				// Create an exception in order to update the job with the correct postponed reason
				// and message.
				Log(mi, "Creating CBT reset flag file");
				// Used only in the log line; the flag itself is written by SetCbtResetFileFlag.
				var path = FileAndFolderNames.CbtResetFlag;
				Log(mi, "Create or set: " + path + " true");
				SetCbtResetFileFlag(true);
				throw new JobPostponedException(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARECBT_100"), Job.ID), PostponedReason.DueToFailedGettingCbt);
			}

			// We're here because we're either not set to auto-enable CBT or we've tried once already and failed again.
			// In this case we want to mark all files as changed rather than use an empty change list. This is because
			// an empty change list would seem to indicate that the virtual disk has indeed been reset meaning that
			// we'll let whatever data is in the file pass through as full.
			Log(mi, "Updating backup decisions");
			// Decisions already made for earlier disks must go, since Add would throw on their
			// keys.
			backupTypeDecisions.Clear();
			foreach (var backupFile in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
			{
				// Every modified disk changes status, not only the failing one, so
				// GetSourceDescriptors hands none of them a change map.
				backupFile.CbtStatus = BackupCbtStatus.CbtRequiredButDisabled;
				// A disk with any full backup reason gets FullLegacy; every other disk gets
				// ScanLegacy.
				backupTypeDecisions.Add(backupFile.BackupFileName, backupFile.FullBackupReason != FullBackupReason.None ? CbtDecision.FullLegacy : CbtDecision.ScanLegacy);
				Log(mi, "Updated backup decision to " + backupTypeDecisions[backupFile.BackupFileName]);
			}

			// resetCbtFlagFileFound will only be false if we're not set to auto-enable CBT so this
			// should only add the warning for users that aren't set to auto-enable. If the job had been
			// postponed previously we'll never get here so this won't add the warning again. As a result, it's safe
			// to call this without checking whether it's already been called.
			if (!firstBackup)
			{
				AddCbtWarning(innerEx);
			}
		}

		//When you start your VM for the first time, if you have chosen a disk size of 150 GB or more (or boot your VM with a disk larger than 150GB),
		//CBT might record incorrect blocks for the first 128GB, causing data loss of these blocks in the restored backup.
		//In order to mitigate the impact of this problem with virtual disks, VMware has performed the following improvements:

		//1. Zeroed out blocks located in the first 128GB, but not written to during the boot of the VM
		//	--> These blocks are now included when listing the changed blocks for a virtual disk.
		//2. VM writes to the first 128GB
		//	--> Will cause the following CBT invalidation:
		//		- no invalidation on linked/child clone operations
		//		- one time invalidation to check block is zeroed after disk size grows past the 128GB limit

		// https://kb.vmware.com/s/article/2090639
		private static bool CbtVmwareBugDetected(long diskCapacityInBytes, long previousDiskCapacityInBytes)
		{
			// Starts at 128 GiB (137438953472 bytes) and doubles until it reaches the previous
			// capacity, then reports true when the disk grew from at or below that boundary to
			// above it. For example, 100 GiB to 150 GiB crosses 128 GiB and gives true; 200 GiB to
			// 250 GiB stays under 256 GiB and gives false.
			var boundaryCheck = 128L * 1024 * 1024 * 1024; //128GB
			//Find next CBT disk change limit boundary
			while (boundaryCheck < previousDiskCapacityInBytes)
			{
				boundaryCheck <<= 1; // double the limit
			}

			return previousDiskCapacityInBytes <= boundaryCheck
			       && diskCapacityInBytes > boundaryCheck;
		}

		/// <summary>
		/// For each modified disk except the configuration entry, chooses a CbtDecision from the
		/// CBT status, active area support, the full backup reason and reset needs, and fills a
		/// change list where the decision uses one. When active areas were measured, it also
		/// replaces OriginalSize and recalculates the entry's total size.
		/// </summary>
		private void HandleCbtLogic()
		{
			var mi = MethodBase.GetCurrentMethod();
			Log(mi, "Handling Cbt Logic");

			// The presence of these override files, not their content, turns off active areas or
			// forces a CBT reset.
			var doNotUseActiveAreas = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.CbtNoActive));
			var forceCbtReset = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.CbtForceReset));
			Log(mi, "Override files exising: ScanLegacy = " + doNotUseActiveAreas + ", ScanQactive = " + forceCbtReset);

			var cbtWarningRequired = false;
			var files = NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath);
			foreach (var backupFile in files)
			{
				// Abort is checked once per disk, before any provider call for it.
				CheckControllerAbort();

				Log(mi, "Checking VMDK with key: " + backupFile.Key + " - Filename = " + backupFile.PlatformFilePath);
				Log(mi, "Source Filepath: " + backupFile.SourceFilePath);
				Log(mi, "BackupFileName: " + backupFile.BackupFileName);
				Log(mi, "Previous changeID = " + backupFile.PreviousChangeId);

				// A disk without a status from HandlePreliminarlyCbtLogic stops the backup, since
				// no decision can be made for it.
				if (!diskCbtStatus.ContainsKey(backupFile.BackupFileName))
				{
					throw new Exception("ALTERR_VMWARECBT_002");
				}

				Log(mi, "Got CBT status as: " + diskCbtStatus[backupFile.BackupFileName]);
				if (diskCbtStatus[backupFile.BackupFileName] == BackupCbtStatus.CbtAvailable)
				{
					Log(mi, "Cbt is available");

					// The boundary check is skipped on the first backup and after a postponement
					// for CBT failure; when it fires, the forced call stores the reset flag and
					// postpones the job.
					if (backupFile.FullBackupReason != FullBackupReason.First && Job.PostponedReason != PostponedReason.DueToFailedGettingCbt)
					{
						Log(mi, "Not first backup, checking for CBT 128GB boundary problem with sizes: " + backupFile.OriginalDiskCapacity + " / " + backupFile.PreviousVersionFileSize);
						if (CbtVmwareBugDetected(backupFile.OriginalDiskCapacity, backupFile.PreviousVersionFileSize))
						{
							Log(mi, "Boundary crossed! Resetting CBT");
							HandleGetChangedBlocksFailed(true, false, null);
						}
					}

					bool activeAreasFailed;
					Exception changedBlocksEx;
					long activeAreasSize;
					if (vmwareBackupProvider.IsActiveDiskAreasSupported(backupFile.BackupFileName) && !doNotUseActiveAreas)
					{
						Log(mi, "Active disk areas is available");
						// A full backup with active areas reads "*" and passes firstBackup true to
						// the failure handler, so that path adds no warning.
						if (backupFile.FullBackupReason != FullBackupReason.None)
						{
							Log(mi, "Full backup with active areas");
							backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.FullQactive);
							Log(mi, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
							if (!PopulateChangedBlocks(backupFile, "*", true, out activeAreasFailed, out changedBlocksEx, out activeAreasSize))
							{
								HandleGetChangedBlocksFailed(false, true, changedBlocksEx);
								return;
							}
						}
						else
						{
							Log(mi, "Not full backup...");
							// A reset reported by the provider, or forced by override file,
							// rescans the active areas instead of reading changes since the
							// previous change id.
							if (vmwareBackupProvider.IsCbtResetRequired(backupFile.BackupFileName, backupFile.PreviousChangeId) || forceCbtReset)
							{
								Log(mi, "CBT reset required");
								backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.ScanQactive);
								Log(mi, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
								if (!PopulateChangedBlocks(backupFile, "*", true, out activeAreasFailed, out changedBlocksEx, out activeAreasSize))
								{
									HandleGetChangedBlocksFailed(false, false, changedBlocksEx);
									return;
								}
							}
							else
							{
								Log(mi, "CBT reset NOT required");
								if (!PopulateChangedBlocks(backupFile, backupFile.PreviousChangeId, true, out activeAreasFailed, out changedBlocksEx, out activeAreasSize))
								{
									HandleGetChangedBlocksFailed(false, false, changedBlocksEx);
									return;
								}
								// The decision is made only after the read, because it depends on
								// whether the active area pass failed.
								backupTypeDecisions.Add(backupFile.BackupFileName, activeAreasFailed ? CbtDecision.CbtQactiveDisabled : CbtDecision.CbtQactiveEnabled);
								Log(mi, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
							}
						}

						//We can update file offset only after cbt check, otherwise cbt check fails.
						Log(mi, $"Updating OriginalFileSize to {activeAreasSize,15} ({StringUtilities.FormatBytesAsHumanReadable(activeAreasSize),9}) {backupFile.SourceFilePath}");
						// Only a measured size replaces OriginalSize, with a minimum of 1; for
						// example, an active area size of 0 becomes 1.
						if (activeAreasSize >= 0)
						{
							backupFile.OriginalSize = Math.Max(1, activeAreasSize);
							cbtWarningRequired = true;
						}
					}
					else
					{
						Log(mi, "Active disk areas not supported");
						// Without active areas, full and reset cases get no change list and only
						// the incremental case reads changes; here the decision is added before
						// the read, so the failure handler's Clear is what prevents a duplicate
						// key.
						if (backupFile.FullBackupReason != FullBackupReason.None)
						{
							Log(mi, "Full backup without active areas");
							backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.FullLegacy);
							Log(mi, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
						}
						else if (vmwareBackupProvider.IsCbtResetRequired(backupFile.BackupFileName, backupFile.PreviousChangeId) || forceCbtReset)
						{
							Log(mi, "CBT reset required");
							backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.ScanLegacy);
							Log(mi, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
						}
						else
						{
							Log(mi, "CBT reset NOT required");
							backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.CbtQactiveDisabled);
							Log(mi, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
							if (!PopulateChangedBlocks(backupFile, backupFile.PreviousChangeId, false, out activeAreasFailed, out changedBlocksEx, out activeAreasSize))
							{
								HandleGetChangedBlocksFailed(false, false, changedBlocksEx);
								return;
							}
						}
					}
				}
				else
				{
					Log(mi, "Cbt is not supported or not available");
					// Disks with any status other than CbtAvailable are backed up by full read or
					// scan, with no change list.
					backupTypeDecisions.Add(backupFile.BackupFileName, backupFile.FullBackupReason != FullBackupReason.None ? CbtDecision.FullLegacy : CbtDecision.ScanLegacy);
					Log(mi, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
				}

				// Finally, set the cbt status on the backup file to determine how the disk gets treated during the backup
				backupFile.CbtStatus = diskCbtStatus[backupFile.BackupFileName];
				Log(mi, "FINAL DECISION FOR DISK = " + backupTypeDecisions[backupFile.BackupFileName]);
			}

			if (cbtWarningRequired)
			{
				// Recalculated once after the loop, so every disk's updated OriginalSize goes into
				// the entry total.
				BackupProviderSbl.CalculateBackupHistoryOriginalSize(NewBackupHistoryEntry);
				Log(mi, $"Re-calculated OriginalSize = {NewBackupHistoryEntry.OriginalSize,15} ({StringUtilities.FormatBytesAsHumanReadable(NewBackupHistoryEntry.OriginalSize),9}) in {NewBackupHistoryEntry.Changes} changes");
			}
		}

		/// <summary>
		/// Timestamp extension without its first character, a dash, and the first four characters
		/// of a new GUID, so separate calls get separate identifiers.
		/// </summary>
		private void SetVddkLogFilePathIdentifier()
		{
			var timestamp = ProviderFactory.PathTimestampProvider.GetDateTimeExtension(Job.OperationTime).Substring(1);
			var hash = Guid.NewGuid().ToString().Substring(0, 4);
			vddkLogFileIdentifier = $"{timestamp}-{hash}";
		}

		/// <summary>
		/// Lazy iterator yielding one descriptor per modified disk not listed in
		/// AdditionalExclusions (compared ignoring case). A change map is attached only for
		/// CbtAvailable disks with a non-legacy decision; those decisions always went through
		/// PopulateChangedBlocks, so the CbtChangeLists lookup finds the entry.
		/// </summary>
		private IEnumerable<ExtendedStoreSourceDescriptor> GetSourceDescriptors()
		{
			var mi = MethodBase.GetCurrentMethod();
			// Runs when enumeration starts, so the identifier is shared by every descriptor from
			// one enumeration.
			this.SetVddkLogFilePathIdentifier();

			var files = NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath);
			foreach (var file in files)
			{
				Log(mi, "Getting source descriptor for: " + file.SourceFilePath);

				if (BackupParameters.AdditionalExclusions.Any(excludedFilePair => excludedFilePair.Value.Equals(file.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
				{
					Log(mi, "Skipping additional exclude: " + file.SourceFilePath);
					continue;
				}

				SortedList<long, long> cbtMap = null;
				if (file.CbtStatus == BackupCbtStatus.CbtAvailable)
				{
					Log(mi, "Cbt status for disk is available.");
					Log(mi, "Backup type decision: " + backupTypeDecisions[file.BackupFileName]);
					if (backupTypeDecisions[file.BackupFileName] != CbtDecision.FullLegacy && backupTypeDecisions[file.BackupFileName] != CbtDecision.ScanLegacy)
					{
						cbtMap = CbtChangeLists[file.SourceFilePath];
					}
				}

				Tracer.Info("Building source descriptor...", this);

				// The stream factory below runs later, so it captures this per-iteration copy of
				// the disk's capacity.
				var fileForClosure = file;
				var decision = backupTypeDecisions[file.BackupFileName];
				// Forces retries of the disk open only for the two decisions that rescan active
				// areas.
				var forceRetryDiskOpen = decision == CbtDecision.FullQactive || decision == CbtDecision.ScanQactive;

				// Log file name has "_" followed by the Failed result name removed; CdpBackup is
				// true only for the Special trigger type.
				var processData = new VmwareManagedProcessData {
					ProcessLogFileName = Logger.GetFileName().Replace("_" + BaseResult.Failed, ""),
					VddkLogFileNameIdentifier = vddkLogFileIdentifier,
					JobId = Job.ID,
					VddkMajor = backupAgentStartupConfiguration.VddkMajor,
					VddkMinor = backupAgentStartupConfiguration.VddkMinor,
					ServiceNode = backupAgentStartupConfiguration.ServiceNode,
					CdpBackup = BackupParameters.CdpBackupTriggerType == CdpBackupTriggerType.Special,
					VddkManagedProcessMode = VmwareControllerOptions.VddkManagedProcessMode,
					HostMaxConcurrency = this.Job.HostMaxConcurrency
				};

				// The disk stream is opened only when the factory is called, wrapped in a
				// BlockSafeStream with 512 and the disk capacity.
				var sourceDescriptor = new ExtendedStoreSourceDescriptor(
					file,
					backupFilename => new BlockSafeStream(vmwareBackupProvider.GetBackupStream(backupFilename, Job.HostOperatingSystem, processData), 512, fileForClosure.OriginalDiskCapacity),
					cbtMap,
					forceRetryDiskOpen);

				yield return sourceDescriptor;
			}
		}

		/// <summary>
		/// Runs the data transfer: CBT decisions, source descriptors, free space check, replication
		/// version, then a store session that saves the configuration, backs up the disks, records
		/// per-file statistics, uploads replication mapping, applies retention and ends the
		/// session.
		/// </summary>
		protected override void MainBackupOperations()
		{
			Tracer.Info("Main backup operations...", this);

			Tracer.Info("Setting up total file sizes, first backups etc...", this);

			// Runs before HandleCbtLogic, whose PopulateChangedBlocks calls
			// replicationSourceManager while building the change lists.
			this.replicationSourceManager.RecoveryPreHandleCbtLogic(this.PreviousTimestamp, this.CdpBackupType == CdpBackupType.LogHistory);
			HandleCbtLogic();

			using (Tracer.Region("Listing Vmware files", this))
			{
				foreach (var file in NewBackupHistoryEntry.Files)
				{
					Tracer.Info("FILE: " + file.PlatformFilePath + ", Key = " + file.Key + ", UUID = " + file.SourceFilePath + (file.Excluded ? " (EXCLUDED)" : "") + (file.Modified ? "" : " (NOT MODIFIED)"), this);
				}
			}

			// True only when every modified disk has reason First; with no modified disks, All
			// returns true.
			var isFirstBackupForVm = NewBackupHistoryEntry.Files.Where(file => !file.Excluded
																	 && file.Modified
																	 && file.Key != FileAndFolderNames.ConfigPath).All(backupFile => backupFile.FullBackupReason == FullBackupReason.First);

			ProgressObject.CurrentSubOperationCode = isFirstBackupForVm ? ProgressDescription.SubOperationWord.FIRST_BACKUP : ProgressDescription.SubOperationWord.UPDATING_DATA;
			SetProgressObject(ProgressObject);

			Tracer.Info("Starting file backups...", this);

			// No data is read in this loop; it resets progress per disk to a marquee and checks
			// for abort.
			foreach (var file in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
			{
				ProgressObject.Current = 0;
				ProgressObject.Total = 0;
				ProgressObject.ShowMarquee = true;
				ProgressObject.AllowAbort = false;

				ProgressObject.CurrentFilePath = file.SourceFilePath;
				ProgressObject.ShowingCurrentInBytes = false;

				SetProgressObject(ProgressObject);

				CheckControllerAbort();
			}

			Tracer.Info("Set Progress Total as: " + ProgressObject.Total, this);

			ProgressObject.Current = 0;
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			SetProgressObject(ProgressObject);

			// ToArray runs the iterator once, so later loops and the replication version all see
			// the same descriptor objects.
			SourceDescriptors = GetSourceDescriptors().ToArray();

			Tracer.Info("Operation information", new Dictionary<string, object>()
			{
				{ "BackupDescriptor", BackupDescriptor },
				{ "SourceDescriptors", SourceDescriptors }
			}, this);

			CheckFreeSpace(SourceDescriptors);

			var backupOperation = new PrimaryBackup {
				Progress = ProgressObject
			};
			backupOperation.ProgressEvent += OnProgressEvent;

			// Total is the sum of change range lengths for disks with a map and the full
			// SourceSize otherwise; for example, a map {0: 4096, 65536: 8192} adds 12288 bytes.
			void CalculateTotalFileSize()
			{
				ProgressObject.Current = 0;
				ProgressObject.Total = 0;

				foreach (var sourceDescriptor in SourceDescriptors)
				{
					if (sourceDescriptor.ChangeRanges != null)
					{
						ProgressObject.Total += sourceDescriptor.ChangeRanges.Select(x => x.Value).Sum();
					}
					else
					{
						ProgressObject.Total += sourceDescriptor.SourceSize;
					}
				}

				ProgressObject.ShowMarquee = false;
				ProgressObject.AllowAbort = true;
				SetProgressObject(ProgressObject);
			}

			try
			{
				CalculateTotalFileSize();
				// Needs SourceDescriptors, so it must come after they are built.
				this.AddReplicationVersion();

				ControlEvents controlEvents = null;

				try
				{
					controlEvents = new ControlEvents(this, BackupDescriptor.Logger);
					controlEvents.StateChange += DataTransferProgressEvent;

					var storeBackupOperationDescriptor = GetBackupOperationDescriptor(isFirstBackup: isFirstBackupForVm);

					using (var sessionWrapper = inception.CreateStoreBackupSession(storeBackupOperationDescriptor))
					{
						var storeBackupSession = sessionWrapper.Component;

						try
						{
							storeBackupSession.SetupBackupSession();

							// Saved through the CDP provider before any disk data is written in
							// this session.
							this.BackupControllerCdpProvider.SaveVmDetails(this.LocalFolderCache, VirtualMachine.VirtualMachineName, this.HostMachine.ClusterId, this.Job.HostId, this.Job.HostName);

							// Saved right after SetupBackupSession and before BackupVm.
							SaveConfigSbl(storeBackupSession);

							var statisticsReport = backupOperation.BackupVm(
								BackupOptions,
								this.ConcurrencyOptionsResolver.Resolve(SessionType.Backup, SblBackupLocation),
								TubeControllerOptions,
								BackupDescriptor,
								SourceDescriptors,
								controlEvents,
								this.replicationSourceManager,
								storeBackupOperationDescriptor,
								storeBackupSession,
								blockSizeParameters,
								Telemetry);



							foreach (var message in backupOperation.WarningMessages)
							{
								WarningIcon = true;
								AddErrorMessage(message);
							}

							// Matches each descriptor to its statistics by reference; First throws
							// if a descriptor has none.
							foreach (var source in SourceDescriptors)
							{
								var backupFile = source.BackupFile;
								var backupStats = statisticsReport.SourceFileStats
									.First(s => !ReferenceEquals(s.SourceDescriptor, source) == false);

								// A first backup with a change map takes its delta from the summed
								// range lengths; otherwise from the delta blocks counted during
								// transfer.
								if (source.FirstBackup && source.ChangeRanges != null)
								{
									backupFile.DeltaSize = source.ChangeRanges.Sum(x => x.Value);
								}
								else
								{
									backupFile.DeltaSize = backupStats.DeltaBlocks.Sum;
								}

								backupFile.FinalSize = source.SourceSize;
								backupFile.TransmittedSize = backupStats.WrittenToRawDataFile;
								backupFile.UncompressedWrittenData = backupStats.UncompressedWrittenToRawDataFile;
								backupFile.Updated = true;
							}

							// Finish, report, replication mapping and retention must run before
							// EndBackupSession, whose status follows RetentionSuccess.
							var sessionFinishResult = storeBackupSession.FinishAllFilesBackup();

							statisticsReport.AggregateFrom(sessionFinishResult);
							statisticsReport.Report();

							this.UploadReplicationMapping();

							this.PerformInlineRetention(storeBackupSession);

							var operationResult = storeBackupSession.EndBackupSession(RetentionSuccess ? GroundLayerOperationStatus.Success : GroundLayerOperationStatus.Fail);
							AffectedEntities = operationResult.AffectedEntities;
						}
						catch (Exception e)
						{
							// The session is ended as failed before the exception is rethrown, and
							// AffectedEntities is still taken from that call.
							Tracer.Error("Ending SBL backup session due Exception: " + e.Message, this);
							var operationResult = storeBackupSession.EndBackupSession(GroundLayerOperationStatus.Fail);
							AffectedEntities = operationResult.AffectedEntities;
							throw;
						}
					}
				}
				finally
				{
					// Unsubscribes before disposing so no state change reaches this controller
					// afterwards.
					if (controlEvents != null)
					{
						controlEvents.StateChange -= DataTransferProgressEvent;
						controlEvents.Dispose();
					}
				}
			}
			finally
			{
				// Detached whether the backup succeeded or threw.
				backupOperation.ProgressEvent -= OnProgressEvent;
			}

			ProgressObject.AllowAbort = false;
			ProgressObject.ShowMarquee = true;
			SetProgressObject(ProgressObject);
		}

		private void StartSessionTimer()
		{
			// Interval of 600000 ms, which is ten minutes.
			esxiSessionKeepAliveTimer = new Timer(600000) { Enabled = false };
			esxiSessionKeepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
			esxiSessionKeepAliveTimer.Start();
		}

		private void SafeStopSessionTimer()
		{
			try
			{
				esxiSessionKeepAliveTimer?.Stop();
				esxiSessionKeepAliveTimer?.Dispose();
			}
			catch (Exception e)
			{
				Tracer.Warn("Failed to stop keep alive timer", e, this);
			}
		}

		/// <summary>
		/// Runs on a timer thread every ten minutes. It always pings the server time and pings the
		/// guest helper only after a Success or TimeZoneMismatch shadow copy; any exception is
		/// logged as a warning and the next tick tries again.
		/// </summary>
		private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
		{
			try
			{
				vmwareBackupProvider.GetServerTime();

				if (guestOperationDetails == null) return;
				
				switch (guestOperationDetails.Result)
				{
					case OperationResult.Success:
					case OperationResult.TimeZoneMismatch:
						if (guestHelperProvider == null) break;
						
						guestHelperProvider.KeepAlive();
						Tracer.Info("Guest is responsive = " + guestHelperProvider.IsHelperResponsive(), this);
						break;
				}
			}
			catch (Exception e)
			{
				Tracer.Warn("Keep alive failed", e, this);
			}
		}
		/// <summary>
		/// Forwards dedup progress reports into the controller progress object.
		/// </summary>
		private void OnProgressEvent(object sender, DedupProgressEventArgs args) => SetProgressObject(args.Progress);

		/// <summary>
		/// Stops the keep-alive timer, then completes the guest side and releases the VMware backup
		/// according to the shadow copy result. Nothing is released when guestOperationDetails is
		/// null. Every exception is turned into a warning and not rethrown, so a release failure
		/// does not change the job result.
		/// </summary>
		protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
		{
			try
			{
				Tracer.Info("Processing platform specific release operations", this);
				SafeStopSessionTimer();
				if (guestOperationDetails != null)
				{
					Tracer.Info("Result = " + guestOperationDetails.Result, this);
					switch (guestOperationDetails.Result)
					{
						case OperationResult.Success:
						case OperationResult.TimeZoneMismatch:
							// Only these results left the guest helper in a state that needs
							// BackupComplete, which receives whether the job succeeded and returns
							// the log file to save.
							if (guestHelperProvider != null)
							{
								Tracer.Info("Calling backup complete with success = " + (returnResult.JobResult == BaseResult.Success), this);
								guestHelperProvider.BackupComplete(returnResult.JobResult == BaseResult.Success, out var logFileLocation, out var postBackupEx);
								Tracer.Info("Completed with errors present = " + (postBackupEx != null), this);

								Tracer.Info("Saving log files...", this);
								SaveGuestLogFiles(logFileLocation);

								Tracer.Info("Calling Vmware provider release backup", this);
								vmwareBackupProvider.ReleaseBackup(true);
								Tracer.Info("Done", this);

								// A guest completion error adds a warning and marks the result as
								// having warnings, without failing it.
								if (postBackupEx != null)
								{
									WarningIcon = true;
									returnResult.HasWarnings = true;
									Tracer.Error("ADDITIONAL EXCEPTION (Backup has already " + ((returnResult.JobResult != BaseResult.Success) ? "failed" : "succeeded") + "): Cannot release Vmware backup", postBackupEx, this);
									var em = ErrorMessageHandler.BuildFromException(DateTime.Now, postBackupEx, Job.ID);
									em.Severity = ErrorMessageSeverity.Warning;
									AddErrorMessage(em);
								}
							}
							break;
						// These results need the VMware release but no guest completion call.
						case OperationResult.GuestAgentFailure:
						case OperationResult.FallbackSuccessfulNoTruncate:
						case OperationResult.VmwareToolsFailed:
						case OperationResult.FallbackSuccessful:
							Tracer.Info("Calling Vmware provider release backup",this);
							vmwareBackupProvider.ReleaseBackup(true);
							Tracer.Trace("Done", this);
							break;
						case OperationResult.TimeOut:
						case OperationResult.CrashConsistent:
						// Results not listed above fall here and trigger no release call.
						default:
							Tracer.Info("Nothing to do since guest operation details result requires no action.",this);
							break;
					}
				}
			}
			catch (Exception e)
			{
				// returnResult is checked for null only here, so a null value leads this message
				// to read as succeeded.
				Tracer.Error("ADDITIONAL EXCEPTION (Backup has already " + ((returnResult != null && returnResult.JobResult != BaseResult.Success) ? "failed" : "succeeded") + "): Cannot release Vmware backup", e, this);
				var em = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWAREBACKUPCONTROLLER_003", e), Job.ID);
				em.Severity = ErrorMessageSeverity.Warning;
				AddErrorMessage(em);
			}
		}

		/// <summary>
		/// VMware needs no follow-up work after release.
		/// </summary>
		protected override void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
		{
		}

		/// <summary>
		/// Registers this backup as a replication version with the consistency flag, the log
		/// history flag, the backup timestamp, the source descriptors, the file list, guest restore
		/// info, the OS type, the configuration version ("0.0" when empty) and the configuration
		/// text from LoadConfig.
		/// </summary>
		protected void AddReplicationVersion()
			=> replicationSourceManager.AddVersion(SnapshotConsistencyType == BackupHistoryConsistencyType.ApplicationConsistent,
													CdpBackupType == CdpBackupType.LogHistory,
													BackupDescriptor.BackupTimestamp,
													SourceDescriptors,
													NewBackupHistoryEntry.Files.ToList(),
													NewBackupHistoryEntry.GuestOsRestoreExtraInfo,
													OperatingSystemType,
													string.IsNullOrEmpty(ConfigurationVersion) ? "0.0" : ConfigurationVersion,
													vmwareVmConfiguration);
	}
}
