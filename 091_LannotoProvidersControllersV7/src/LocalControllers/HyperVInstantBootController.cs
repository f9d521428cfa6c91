/*
 * Restores a backed-up Hyper-V virtual machine into a live instant boot session. Pre-restore
 * checks version compatibility, restore locations and free space, and creates the VSS restore
 * provider. Main restore puts config files first and maps each backup file to a destination path:
 * Windows 2016 backups use restoreMappings2016, others use substitutions plus newGuid and a
 * VSS-derived defaultGuid. It streams the data through PrimaryRestore and runs post-restore once.
 * It then attaches every session disk to its restored file and merges each one while polling
 * progress. If anything fails, the finally block deletes the new VM and every restored file.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Interfaces.VSS;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
	public class HyperVInstantBootController : BaseInstantBootController
	{
		private const bool skipCorruption = true;
		/// <summary>
		/// Set only for non-2016 backups in MainRestoreOperations; later read by GetDestFile and
		/// PostRestoreMethods.
		/// </summary>
		private string defaultGuid;
		private string vssMetadata;
		/// <summary>
		/// Uppercase GUID made once per controller. It is handed to the VSS restore provider and
		/// used in destination naming, and for non-2016 backups it is recorded as the restored VM
		/// id.
		/// </summary>
		private readonly string newGuid;
		/// <summary>
		/// The same instance is passed to GetDestFile, AttachRestoreStream and PostRestoreMethods,
		/// so all three work on one shared mapping.
		/// </summary>
		private readonly SortedList<string, string> substitutions;
		/// <summary>
		/// Handed to RestoreVm; whatever it holds afterwards drives the file cleanup on failure or
		/// the success log.
		/// </summary>
		private readonly List<string> restoredFileList;
		private readonly SortedList<string, string> restoreMappings2016;
		private SharedRestoreOperations sharedRestoreOperations;
		private IVssRestoreProvider vssRestoreProvider;
		/// <summary>
		/// Makes PostRestoreOperations run once, because MainRestoreOperations calls it directly
		/// before the disks are attached.
		/// </summary>
		private bool postRestoreDone;

		public HyperVInstantBootController(Job job, IProviderFactory providerFactory,
			ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
			: base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
		{
			newGuid = Guid.NewGuid().ToString().ToUpper();
			substitutions = new SortedList<string, string>();
			restoredFileList = new List<string>();
			restoreMappings2016 = new SortedList<string, string>();
		}

		protected override void PlatformSpecificPreRestoreOperations()
		{
			var hostOs = HostOperatingSystemType.Unknown;
			// A failed OS lookup is logged and tolerated: hostOs stays Unknown and the
			// compatibility check below still runs with that value.
			try
			{
				hostOs = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
			}
			catch (Exception ex)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
			}
			RestoreProvider.CheckVersionCompatibility(hostOs, BackupHistoryEntry.HostOperatingSystem);

			sharedRestoreOperations = new SharedRestoreOperations(Job, ProviderFactory, Logger);

			// Computed before MainRestorePath is rewritten, so it compares the paths as supplied,
			// ignoring case. When they match, the VHD path copies the checked main path instead of
			// being checked again, so both stay identical.
			var overwriting = InstantBootParams.MainRestorePath.Equals(InstantBootParams.VhdRestorePath, StringComparison.OrdinalIgnoreCase);

			InstantBootParams.MainRestorePath = RestoreProvider.CheckRestoreLocation(
				InstantBootParams.MainRestorePath, InstantBootParams.NewRestoreVmName);
			if (!overwriting)
			{
				InstantBootParams.VhdRestorePath = RestoreProvider.CheckRestoreLocation(
					InstantBootParams.VhdRestorePath, InstantBootParams.NewRestoreVmName);
			}
			else
			{
				InstantBootParams.VhdRestorePath = InstantBootParams.MainRestorePath;
			}

			// The backed-up source paths let the provider reject a restore target that lies inside
			// an original location.
			var originalLocations = RestoreFileList.Select(backupFile => backupFile.SourceFilePath).ToList();
			RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(originalLocations, 
				InstantBootParams.MainRestorePath, InstantBootParams.VhdRestorePath);

			var vssLogFile = ProviderFactory.GetVssLogPath("RESTORE");
			Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + vssLogFile);
			vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(
				newGuid, InstantBootParams.MainRestorePath, vssLogFile, Logger);

			// Skipped when the job sets FreeSpaceOverride or the override marker file exists under
			// OverrideFolderParent.
			if (!InstantBootParams.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(
				ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
			{
				// Only non-excluded files count: with files of 40 and 60 units and the 60-unit
				// file excluded, totalSize is 40.
				long totalSize = 0;
				foreach (var file in RestoreFileList.Where(file => !file.Excluded))
				{
					totalSize += file.OriginalSize;
				}

				RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider,
					InstantBootParams.MainRestorePath, InstantBootParams.VhdRestorePath, totalSize);
			}
		}

		/// <summary>
		/// The message goes through string.Format, so literal braces in it must be escaped. Nothing
		/// is written when Logger is null.
		/// </summary>
		[DebuggerStepThrough]
		private void L(string methodName, string message, params object[] parameters)
		{
			var fullMessage = "HYPER-V_INSTANTBOOT_CONTROLLER: " + methodName + ": " + string.Format(message, parameters);
			if (Logger != null)
				Logger.Trace("Lannoto.Providers.Controllers.InstantBootControllers.HyperVInstantBootController", fullMessage);
		}

		[DebuggerStepThrough]
		private void L(string methodName, Exception ex, string message, params object[] parameters)
		{
			var fullMessage = "HYPER-V_INSTANTBOOT_CONTROLLER: " + methodName + ": " + string.Format(message, parameters);
			if (Logger != null)
				Logger.Trace("Lannoto.Providers.Controllers.InstantBootControllers.HyperVInstantBootController", fullMessage, ex);
		}

		protected override void MainRestoreOperations()
		{
			Exception exception;
			var methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Main restore operations...");

			// Get default VM guid and metadata from VSS
			if (BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.Windows2016)
			{
				defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
					BackupHistoryEntry.GuestOsRestoreExtraInfo, Job.VirtualMachineSystemId, InstantBootParams.MainRestorePath,
					out vssMetadata, out exception, Logger);
				// A VSS metadata lookup failure aborts before any data is written, with the lookup
				// error kept as the inner exception.
				if (exception != null)
				{
					throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", exception);
				}
			}
			CheckControllerAbort();

			// Stays false until every merge has finished and the retrospective is filled in. The
			// finally block uses it to choose between cleanup and the success log.
			var failedCompletely = false;

			try
			{
				L("MainRestoreOperations", "Instantiating instant boot provider of Session ID: " + InstantBootParams.InstantBootSessionId);
				// These disk paths are the keys later looked up in platformFileMappings, for both
				// attaching and merging.
				var vmRestoreDisks = ProviderFactory.InstantBootSessionProvider.GetSessionDetails(InstantBootParams.InstantBootSessionId).VmRestoreDisks;

				Log(methodName, "Starting to process file list...");

				// sort to make sure config files are first in the restore order

				ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
				ProgressObject.Total = 0;
				SetProgressObject(ProgressObject);

				// A stable reorder that keeps the relative order inside each group. For example,
				// [disk1, config, disk2] becomes [config, disk1, disk2].
				var configFiles = RestoreFileList.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
				configFiles.AddRange(RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));
				RestoreFileList = configFiles;

				// SpecifyKind only relabels the value as UTC; the clock value itself is not
				// converted.
				InstantBootParams.VersionTime = DateTime.SpecifyKind(InstantBootParams.VersionTime, DateTimeKind.Utc);
				var backupDescriptor = new RestoreDescriptor(InstantBootParams.VersionTime,
					CustomerId, Job.ClusterId, Job.VirtualMachineSystemId,
					TemporaryFolderProvider.FolderPath, EncKey, Logger);

				var destinations = new List<TargetDescriptor>();

				ProgressObject.Current = 0;
				ProgressObject.Total = 0;
				ProgressObject.ShowMarquee = true;
				SetProgressObject(ProgressObject);

				if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2016)
				{
					// A 2016 backup must contain one or two files matching IsHyperV2016VmFile.
					// Otherwise the count is appended to the error code after "|^|".
					var virtualDiskCount = RestoreFileList.Count(x => SourceFileTypes.IsHyperV2016VmFile(x.PlatformFilePath));
					if (virtualDiskCount < 1 || virtualDiskCount > 2)
					{
						throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_004|^|" + virtualDiskCount);
					}
				}

				// 2016 virtual disks are keyed by SourceFilePath and everything else by
				// PlatformFilePath. Dictionary.Add throws if two restore files share a key.
				var platformFileMappings = new Dictionary<string, string>();
				foreach (var restoreFile in RestoreFileList)
				{
					CheckControllerAbort();

					string destFile;
					// will do the source --> dest file name manipulation based on info from the backup version
					if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2016)
					{
						destFile = sharedRestoreOperations.GetDestFile2016(InstantBootParams, restoreMappings2016,
							restoreFile.SourceFilePath, restoreFile.PlatformFilePath);
					}
					else
					{
						destFile = sharedRestoreOperations.GetDestFile(InstantBootParams, substitutions, restoreFile.SourceFilePath,
							restoreFile.SourceFilePath, newGuid, defaultGuid);
					}


					// a 2016 virtual disk must be restored through a 2016 stream
					if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2016
						&& SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
					{
						// The stored sector size is cast straight to the enum that Get2016Stream
						// expects.
						var sectorSize = (VirtualDiskStream.VhdSectorSize)restoreFile.VHDSectorSize;

						// The lambda defers opening the 2016 stream until the restore asks for the
						// destination path. It captures this iteration's size, block size and
						// sector size.
						destinations.Add(new TargetDescriptor(restoreFile.SourceFilePath, destFile, restoreFile.FinalSize, path => sharedRestoreOperations.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, sectorSize, "")));
						platformFileMappings.Add(restoreFile.SourceFilePath, destFile);
					}
					else
					{
						destinations.Add(new TargetDescriptor(restoreFile.PlatformFilePath, destFile, restoreFile.FinalSize));
						platformFileMappings.Add(restoreFile.PlatformFilePath, destFile);
					}
				}

				// Captured before the restore so the retrospective can later record every planned
				// destination.
				var destinationPaths = destinations.Select(x => x.DestinationPath).ToList();

				var restore = new PrimaryRestore();
				restore.Progress = ProgressObject;
				restore.ProgressEvent += OnProgressEvent;
				ProgressObject.AllowAbort = true;
				SetProgressObject(ProgressObject);

				// The context gets the configured corrupted-block limit and reports corruption
				// through AddCorruptionWarning.
				var db = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks, AddCorruptionWarning);
				ControlEvents e = null;
				// The finally block unsubscribes and disposes ControlEvents even when RestoreVm
				// throws, so the handler does not stay attached to this controller.
				try
				{
					e = new ControlEvents(this, Logger);
					e.StateChange += DataTransferProgressEvent;
					// The value derived from HostOperatingSystem is true for every backup except
					// Windows 2016.
					restore.RestoreVm(RepoProvider, backupDescriptor, destinations.ToArray(), restoredFileList, e,
						InstantBootParams.SandboxRestore, false, db,
						ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider, backupDescriptor.SessionFolder, Logger),
						BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.Windows2016, true);
				}
				finally
				{
					if (e != null)
					{
						e.StateChange -= DataTransferProgressEvent;
						e.Dispose();
					}
				}

				ProgressObject.AllowAbort = false;
				ProgressObject.ShowMarquee = true;
				SetProgressObject(ProgressObject);

				// Do the post restore operations here
				PostRestoreOperations();

				L("MainRestoreOperations", "All disk files have been restored. Will now open them and bind them to the live instant boot disks");

				// Each session disk must have been mapped above; a missing key throws
				// KeyNotFoundException and triggers the failure cleanup.
				for (int i = 0; i < vmRestoreDisks.Length; i++)
				{
					L("MainRestoreOperations", "Attaching file: {0}", vmRestoreDisks[i]);
					ProviderFactory.InstantBootSessionProvider.AttachRestoreStream(InstantBootParams.InstantBootSessionId, null, null,
						platformFileMappings[vmRestoreDisks[i]], RestoreFileList, platformFileMappings, substitutions);
				}

				L("MainRestoreOperations", "Starting merge");

				// Merge progress uses a fixed scale of 0 to 1,000,000 per disk, with FileCurrent
				// counting disks. A MergeProgress of 0.42 shows as 420000.
				ProgressObject.CurrentSubOperationCode = "MERGING";
				ProgressObject.ShowMarquee = false;
				ProgressObject.Total = 0;
				ProgressObject.FileTotal = vmRestoreDisks.Length;
				ProgressObject.Total = 1000000;
				ProgressObject.FileCurrent = 0;
				ProgressObject.AllowAbort = true;
				ProgressObject.ShowingCurrentInBytes = false;
				foreach (var vmDisk in vmRestoreDisks)
				{
					ProgressObject.FileCurrent++;
					L("MainRestoreOperations", "Merging file {0} of {1}", ProgressObject.FileCurrent, ProgressObject.FileTotal);

					ProgressObject.Current = 0;
					SetProgressObject(ProgressObject);

					DifferencingStream differencingStream;

					try
					{
						// Any exception from MergeVm is logged and replaced by HYPERV_014. A
						// result that is not a DifferencingStream becomes null through "as" and
						// gets the same code below.
						differencingStream = ProviderFactory.InstantBootSessionProvider.MergeVm(
							InstantBootParams.InstantBootSessionId, null, platformFileMappings[vmDisk], vmDisk) as DifferencingStream;
					}
					catch (Exception ex)
					{
						L("MainRestoreOperations", ex, "An error occurred while starting the merge");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_014");
					}

					if (differencingStream == null)
					{
						L("MainRestoreOperations", "stream was null");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_014");
					}

					L("MainRestoreOperations", "Merge successfully started. Monitoring progress");

					MergeProcessState mergeState;

					// Polls once a second and checks for an abort before each sample. The loop
					// exits as soon as the state is anything other than Merging.
					do
					{
						if (AbortPending)
						{
							L("MainRestoreOperations", "Abort detected");
							ProgressObject.CurrentSubOperationCode = "ABORTING";
							ProgressObject.ShowMarquee = true;
							ProgressObject.AllowAbort = false;
							SetProgressObject(ProgressObject);
							throw new OperationCanceledException();
						}

						mergeState = differencingStream.MergeState;

						ProgressObject.Current = (long)(differencingStream.MergeProgress() * 1000000);

						SetProgressObject(ProgressObject);

						Thread.Sleep(1000);

					} while (mergeState == MergeProcessState.Merging);

					// Error carries the stream's MergeException as the inner exception. Any other
					// state besides Completed gets HYPERV_016.
					if (mergeState == MergeProcessState.Error)
					{
						L("MainRestoreOperations", differencingStream.MergeException, "An error has occurred while the merge was in progress");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_015", differencingStream.MergeException);
					}

					if (mergeState != MergeProcessState.Completed)
					{
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_016");
					}

					L("MainRestoreOperations", "Virtual disk was merged successfully");
				}

				((InstantBootRetrospective)Job.OperationRetrospective).RestoreDestinationFiles = destinationPaths;
				// Reached only after every disk merged and the destination list was recorded; any
				// earlier throw leaves it false.
				failedCompletely = true;

			}
			finally
			{
				if (BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.Windows2016)
				{
					//We do this in case something fails before the PostRestore stage. (or from sandbox case)
					((InstantBootRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
				}

				// The cleanup catches nothing from the try block, so the original exception still
				// propagates once the cleanup is done.
				if (!failedCompletely)
				{
					//remove stuff
					try
					{
						var hostEnvironment = ProviderFactory.GetHyperVLocalHostEnvironmentProvider();
						// The VM is found by its new name plus the recorded restored id. A delete
						// error is only logged, so the file cleanup still runs.
						var virtualMachine = new VirtualMachine
						{
							VirtualMachineName = InstantBootParams.NewRestoreVmName,
							VirtualMachineSystemId = ((InstantBootRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId
						};
						if (hostEnvironment.VirtualMachineExists(InstantBootParams.RestoreToHost, virtualMachine))
						{
							Log(methodName, "Deleting VM");
							hostEnvironment.DeleteVirtualMachine(InstantBootParams.RestoreToHost, virtualMachine);
							Log(methodName, "VM Deleted");
						}
					}
					catch (Exception ex)
					{
						Log(methodName, "Exception while deleting VM", ex);
					}

					//restore failed, delete all restored files
					Log(methodName, "Restore Failure, deleting Files");
					foreach (var restoredFile in restoredFileList)
					{
						Log(methodName, "Deleting: " + restoredFile);
						// Each file is deleted on its own, so one failure does not stop the
						// remaining deletes.
						try
						{
							FileOp.SafeDelete(restoredFile);
						}
						catch (Exception ex)
						{
							Log(methodName, "Exception when deleting file", ex);
						}
					}
				}
				else
				{
					Log(methodName, "RestoreDirectory Success");
					foreach (var restoredFile in restoredFileList)
					{
						Log(methodName, "Copied File: " + restoredFile);
					}
				}
			}

		}

		/// <summary>
		/// Forwards dedup progress from PrimaryRestore straight to the job's progress display.
		/// </summary>
		private void OnProgressEvent(object sender, DedupProgressEventArgs args)
		{
			SetProgressObject(args.Progress);
		}

		protected override void PostRestoreOperations()
		{
			if (postRestoreDone)
			{
				return;
			}

			postRestoreDone = true;

			base.PostRestoreOperations();

			var methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Post restore operations...");

			// For 2016 backups the restored VM id comes from PostRestoreOperations2016 rather than
			// newGuid.
			if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2016)
			{
				string unusedResult;
				string restoredVmSystemId;
				sharedRestoreOperations.PostRestoreOperations2016(restoreMappings2016, InstantBootParams, out unusedResult, out restoredVmSystemId);
				// the second output holds the new VM SystemId
				((InstantBootRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = restoredVmSystemId;
			}
			else
			{
				Exception criticalException;
				Exception nonCriticalException;
				// Failures come back as two out exceptions instead of being thrown. The critical
				// one is recorded as an error message, and the restore continues either way.
				sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, InstantBootParams, restoredFileList, substitutions,
					vssRestoreProvider,
					out criticalException, out nonCriticalException);

				if (criticalException != null)
				{
					AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, criticalException, Job.ID,
						ErrorMessageOperationType.Vss_Restore, ErrorMessageSeverity.Error));
				}

				if (nonCriticalException != null)
				{
					// Built with Error severity, then downgraded to Warning, with WarningIcon set
					// so the job shows a warning.
					var warning = ErrorMessageHandler.BuildFromException(DateTime.Now, nonCriticalException, Job.ID,
						ErrorMessageOperationType.Vss_Restore, ErrorMessageSeverity.Error);
					warning.Severity = ErrorMessageSeverity.Warning;
					WarningIcon = true;
					AddErrorMessage(warning);
				}
			}
		}
	}
}
