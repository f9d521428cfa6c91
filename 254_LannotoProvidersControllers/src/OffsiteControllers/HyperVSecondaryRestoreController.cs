/*
 * Restores a Hyper-V virtual machine from a secondary backup location onto the host.
 * PlatformSpecificCalls checks the restore paths, version compatibility and free space, and
 * creates the shared operations and the VSS restore provider. RestoreFiles puts config files
 * first, maps each backed-up file to a destination and passes all targets to
 * SecondaryRestore.RestoreVm. PostOffsiteRestoreOperations then completes the import. Both later
 * steps branch on the host OS in backup history, with Windows 2016/2019 on one path and other
 * hosts on another. The fields they share are filled in RestoreFiles, so
 * PostOffsiteRestoreOperations depends on RestoreFiles having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Contracts.BackupServer.Controllers;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.OffsiteServer.Exceptions;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
	public class HyperVSecondaryRestoreController : BaseSecondaryRestoreController
	{
		private const bool skipCorruption = true;
		private List<BackupFile> sortedFileList;
		private string defaultGuid;
		private string vssMetadata;
		/// <summary>
		/// Generated once per controller and uppercased; the same value goes to the VSS restore
		/// provider, GetDestFile and PostRestoreMethods, so every step works with one identifier.
		/// </summary>
		private readonly string newGuid;
		/// <summary>
		/// Filled by GetDestFile for each file in RestoreFiles and read back in PostRestoreMethods.
		/// </summary>
		private readonly SortedList<string, string> substitutions; // only used for post-win2012 case

		/// <summary>
		/// RestoreVm fills this with the files it writes; it drives deletion on failure, success
		/// logging and the non-2016 post-restore step.
		/// </summary>
		private readonly List<string> restoredFileList;
		/// <summary>
		/// Filled by GetDestFile2016 for each file and consumed by PostRestoreOperations2016.
		/// </summary>
		private readonly SortedList<string, string> restoreMappings2016;
		private HyperVSharedRestoreOperations sharedRestoreOperations;
		private IVssRestoreProvider vssRestoreProvider;
		protected IRestoreProvider RestoreProvider;

		public HyperVSecondaryRestoreController(Job job, IProviderFactory providerFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider) : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
		{
			newGuid = Guid.NewGuid().ToString().ToUpper();
			substitutions = new SortedList<string, string>();
			restoredFileList = new List<string>();
			restoreMappings2016 = new SortedList<string, string>();
		}

		protected override void PlatformSpecificCalls()
		{
			#region Setup

			sharedRestoreOperations = new HyperVSharedRestoreOperations(Job.VirtualMachineSystemId, ProviderFactory.HyperVConfigParser, ProviderFactory.VhdUtilities, ProviderFactory.ProfileFolderProvider, Logger);

			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting Platform Specific Calls");

			RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, OffsiteRestoreParameters.RestoreFromLocation, Logger, TemporaryFolderProvider.FolderPath);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), $"RestoreProvider retrieved. VmBackupFolder: {VmBackupFolder}, RestoreFromLocation: {OffsiteRestoreParameters.RestoreFromLocation} ");

			// A failed OS lookup is only traced, not rethrown, so CheckVersionCompatibility then
			// receives the enum's default value and the restore goes on.
			HostOperatingSystemType hostOperatingSystem = default;

			try
			{
				hostOperatingSystem = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
			}
			catch (Exception exception)
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
					"Cannot get OS details - HostOperatingSystem in backup history will be empty", exception);
			}

			RestoreProvider.CheckVersionCompatibility(hostOperatingSystem, RestoreData.BackupHistory);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Version Compatibility checked");
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "MainRestorePath: " + OffsiteRestoreParameters.MainRestorePath);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "VhdRestorePath: " + OffsiteRestoreParameters.VhdRestorePath);
			// Compared before CheckRestoreLocation rewrites MainRestorePath, so "D:\VMs" and
			// "d:\vms" count as matching and the VHD path reuses the checked main path instead of
			// being checked on its own.
			bool isMatching = OffsiteRestoreParameters.MainRestorePath.Equals(OffsiteRestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Path " + (isMatching ? "matches" : "does not match"));
			OffsiteRestoreParameters.MainRestorePath = RestoreProvider.CheckRestoreLocation(OffsiteRestoreParameters.MainRestorePath, OffsiteRestoreParameters.NewRestoreVmName);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "MainRestorePath set to: " + OffsiteRestoreParameters.MainRestorePath);
			OffsiteRestoreParameters.VhdRestorePath = isMatching ? OffsiteRestoreParameters.MainRestorePath : RestoreProvider.CheckRestoreLocation(OffsiteRestoreParameters.VhdRestorePath, OffsiteRestoreParameters.NewRestoreVmName);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "VhdRestorePath set to: " + OffsiteRestoreParameters.VhdRestorePath);

			// Stays empty on Windows 2016/2019 hosts, because RestoreFiles only fetches VSS
			// metadata for other hosts.
			vssMetadata = "";

			List<string> restoreSourcePaths = RestoreData.RestoreFileList
				.Select(restoreFile => restoreFile.SourceFilePath)
				.ToList();
			Logger.Trace(this, MethodBase.GetCurrentMethod(), $"{restoreSourcePaths.Count} restore source paths found");

			// Runs on the paths already returned by CheckRestoreLocation, not on the values first
			// supplied.
			RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(restoreSourcePaths, OffsiteRestoreParameters.MainRestorePath,
				OffsiteRestoreParameters.VhdRestorePath);
			Logger.Trace(this, MethodBase.GetCurrentMethod(),
				"Restore Location Child of Original Restore Location Completed");

			string vssLogPath = ProviderFactory.GetVssLogPath("OFFRESTORE");
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Vss log file to use = " + vssLogPath);
			// Must come after CheckRestoreLocation so the provider gets the final MainRestorePath;
			// the free-space check below also uses this provider.
			vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, OffsiteRestoreParameters.MainRestorePath, vssLogPath, Logger);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "VSS Restore Provider Retrieved");
			// The free-space check is skipped when the parameter asks for it or when the override
			// marker file exists under OverrideFolderParent.
			if (!OffsiteRestoreParameters.FreeSpaceOverride
				&& !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "FreeSpaceOverride is false. Calculating Sum Original Size");
				// Excluded files are left out; for files of 10, 20 and 30 GB with the 30 GB one
				// excluded, the sum checked is 30 GB.
				long sumOriginalSize =
					RestoreData.RestoreFileList
					.Where(file => !file.Excluded)
					.Sum(file => (long)file.OriginalSize);
				RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, OffsiteRestoreParameters.MainRestorePath, OffsiteRestoreParameters.VhdRestorePath, sumOriginalSize);
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Check Free Space completed");
			}

			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Platform Specific Completed");
			#endregion Setup
		}

		protected override void PostOffsiteRestoreOperations()
		{
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Post offsite restore operations...");
			// Finalisation shows a marquee and cannot be aborted, so no file count is shown.
			ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			SetProgressObject(ProgressObject);

			string methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Post restore operations...");

			// In the 2016/2019 branch both out results are discarded, so nothing from that call is
			// added as a message here.
			if (RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.Windows2016 ||
				RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.Windows2019)
			{
				//2016
				sharedRestoreOperations.PostRestoreOperations2016(ProviderFactory.GetHyperVRestoreImportProvider(Logger),
					restoreMappings2016, OffsiteRestoreParameters,
					out _, out _);
			}
			else
			{
				//post 2012
				sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, OffsiteRestoreParameters, restoredFileList,
					substitutions, vssRestoreProvider,
					out Exception? exception, out Exception? additionalWarning);

				// A post-restore failure is recorded as an error message rather than thrown, so
				// the job ends without an exception propagating from here.
				if (exception != null)
				{
					AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, exception, Job.ID,
						ErrorMessageOperationType.FlrRestore, ErrorMessageSeverity.Error), false);
				}

				if (additionalWarning != null)
				{
					ErrorMessage warningMessage = BuildWarningMessageAndSetIcon(additionalWarning);
					AddErrorMessage(warningMessage, false);
				}
			}
		}

		/// <summary>
		/// Builds the message as an error, then lowers its Severity to Warning and sets WarningIcon
		/// for the job.
		/// </summary>
		private ErrorMessage BuildWarningMessageAndSetIcon(Exception additionalWarning)
		{
			ErrorMessage warningMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, additionalWarning, Job.ID,
				ErrorMessageOperationType.FlrRestore, ErrorMessageSeverity.Error);
			warningMessage.Severity = ErrorMessageSeverity.Warning;
			WarningIcon = true;
			return warningMessage;
		}

		/// <summary>
		/// Passes dedup progress straight on to the job's progress display.
		/// </summary>
		private void OnProgressEvent(object sender, DedupProgressEventArgs args)
		{
			SetProgressObject(args.Progress);
		}

		protected override void RestoreFiles()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Entered RestoreFiles...");

			// The default GUID and VSS metadata are needed only for pre-2016 hosts; a lookup
			// failure is wrapped and thrown before any file is restored.
			if (RestoreData.BackupHistory.HostOperatingSystem != HostOperatingSystemType.Windows2016 &&
				RestoreData.BackupHistory.HostOperatingSystem != HostOperatingSystemType.Windows2019)
			{
				defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
					RestoreData.BackupHistory.GuestOsRestoreExtraInfo,
					Job.VirtualMachineSystemId, OffsiteRestoreParameters.MainRestorePath,
					out vssMetadata, out Exception? exception, Logger);

				if (exception != null)
				{
					throw new Exception("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002", exception);
				}
			}

			CheckControllerAbort();

			bool success = false;
			try
			{
				Log(methodName, "Starting to process file list...");

				ConfigurationProvider configProvider = new ConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);

				// Config files go first, then all others, each group keeping its original order;
				// for [disk, config] the result is [config, disk]. The new order is written back
				// so the loop below uses it.
				sortedFileList = RestoreData.RestoreFileList
					.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath))
					.ToList();
				sortedFileList.AddRange(RestoreData.RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));

				RestoreData.RestoreFileList = sortedFileList;

				ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
				ProgressObject.Total = 0;
				ProgressObject.FileTotal = sortedFileList.Count;
				SetProgressObject(ProgressObject);

				var secondaryRestore = new SecondaryRestore(Telemetry) { Progress = ProgressObject };
				ISecondaryTargetRestoreProvider secondaryTargetRestoreProvider = GetSecondaryTargetRestoreProvider();

				var targets = new List<TargetDescriptor>();
				secondaryRestore.Progress = ProgressObject;
				secondaryRestore.ProgressEvent += OnProgressEvent;

				if (RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.Windows2016 ||
					RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.Windows2019)
				{
					// Files are counted by PlatformFilePath and must number 1 to 3; any other
					// count throws, with the count appended after the separator.
					int vhdxFiles = RestoreData.RestoreFileList.Count(x => SourceFileTypes.IsHyperV2016OrLaterVmFile(x.PlatformFilePath));

					if (vhdxFiles < 1 || vhdxFiles > 3)
					{
						throw new Exception("ALTERR_HYPERVOFFSITERESTORECONTROLLER_003|^|" + vhdxFiles);
					}
				}

				foreach (BackupFile restoreFile in RestoreData.RestoreFileList)
				{
					CheckControllerAbort();

					string restorePath;

					if (RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.Windows2016 || RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.Windows2019)
					{
						restorePath = sharedRestoreOperations.GetDestFile2016(OffsiteRestoreParameters, restoreMappings2016, restoreFile.SourceFilePath, restoreFile.PlatformFilePath);
					}
					else
					{
						// The legacy mapping passes SourceFilePath twice, along with both GUIDs,
						// while the 2016 mapping above uses PlatformFilePath as its second path.
						restorePath = sharedRestoreOperations.GetDestFile(OffsiteRestoreParameters, substitutions, restoreFile.SourceFilePath, restoreFile.SourceFilePath, newGuid, defaultGuid);
					}

					// On 2016/2019 hosts, disk files are keyed by SourceFilePath and given a
					// stream factory; every other file is keyed by PlatformFilePath with no
					// factory.
					if ((RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.Windows2016 || RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.Windows2019) && SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
					{
						// The lambda captures restoreFile; a C# foreach variable is new on each
						// iteration, so every factory uses the size, block size, sector size and
						// identifier of its own file.
						targets.Add(new TargetDescriptor(restoreFile.SourceFilePath, restorePath, restoreFile.FinalSize,
							path => SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, restoreFile.VHDSectorSize,
								configProvider, Logger, restoreFile.VHDIdentifier)));
					}
					else
					{
						targets.Add(new TargetDescriptor(restoreFile.PlatformFilePath, restorePath, restoreFile.FinalSize));
					}
				}

				try
				{
					ProgressObject.AllowAbort = true;
					ProgressObject.ShowMarquee = false;
					SetProgressObject(ProgressObject);

					// Corrupted blocks are limited by the configured maximum; sandbox restores
					// pass no callback, so they add no corruption warnings.
					var restoreContext = new RestoreContext(configProvider.MaximumCorruptedBlocks, OffsiteRestoreParameters.SandboxRestore ? null : AddCorruptionWarning);
					// Declared outside the try so the finally can unhook the handler and dispose
					// the debouncer even if RestoreVm throws.
					ControlEvents debouncer = null;
					try
					{
						debouncer = new ControlEvents(this, RestoreDescriptor.Logger);
						debouncer.StateChange += DataTransferProgressEvent;
						Logger.Trace(this, MethodBase.GetCurrentMethod(),"Starting VM Offsite Restore");
						// The second-to-last flag is true only for hosts other than Windows
						// 2016/2019.
						secondaryRestore.RestoreVm(secondaryTargetRestoreProvider, RestoreDescriptor,
							DedupConfigProvider,
							targets.ToArray(), restoredFileList,
							debouncer, TemporaryFolderProvider, OffsiteRestoreParameters.SandboxRestore, false, restoreContext,
							RestoreData.BackupHistory.HostOperatingSystem != HostOperatingSystemType.Windows2016 && RestoreData.BackupHistory.HostOperatingSystem != HostOperatingSystemType.Windows2019, true);

						Logger.Trace(this, MethodBase.GetCurrentMethod(), "VM Restored successfully");
					}
					finally
					{
						if (debouncer != null)
						{
							debouncer.StateChange -= DataTransferProgressEvent;
							debouncer.Dispose();
						}
					}
					// Set only after RestoreVm returns without an exception; the outer finally
					// uses it to choose between cleanup and success logging.
					success = true;
				}
				catch (Exception e)
				{
					// The Bus is disposed and the original exception rethrown, so the outer
					// finally still runs with success false.
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed restore VM", e.Unwrap());
					Bus?.Dispose();
					throw;
				}
				finally
				{
					secondaryRestore.ProgressEvent -= OnProgressEvent;

					// The target provider is disposed here only when the restore failed and no Bus
					// exists.
					if (Bus == null && !success && secondaryTargetRestoreProvider != null)
					{
						secondaryTargetRestoreProvider.Dispose();
					}
				}
			}
			finally
			{
				// On failure, unless the config says to keep data, each file RestoreVm wrote is
				// deleted; an error while deleting is logged for that file and the loop goes on to
				// the rest.
				if (!success && !DedupConfigProvider.KeepDataOnFailedRestore)
				{
					Log(methodName, "Restore Failure, deleting Files");

					foreach (string restoredFileName in restoredFileList)
					{
						Log(methodName, "Deleting: " + restoredFileName);
						try
						{
							FileOp.SafeDelete(restoredFileName);
						}
						catch (Exception ex)
						{
							Log(methodName, "Exception when deleting file", ex);
						}
					}
				}
				else
				{
					if (success)
					{
						Log(methodName, "RestoreDirectory Success");
					}
					else
					{
						// Reached when the restore failed but KeepDataOnFailedRestore is set; the
						// files stay, a warning is added and the original exception still
						// propagates after this finally.
						Log(methodName, "RestoreDirectory Success with warnings");

						Exception? wrappedException = new Exception("The restore operation failed unexpectedly, however, virtual disks might have already been restored to the host and may contain data.");

						ErrorMessage warningMessage = BuildWarningMessageAndSetIcon(wrappedException);
						AddErrorMessage(warningMessage, false);
					}

					// Runs on both success and kept-after-failure paths, logging each file left on
					// disk.
					foreach (string restoredFile in restoredFileList)
					{
						Log(methodName, "Copied File: " + restoredFile);
					}
				}
			}
		}
	}
}
