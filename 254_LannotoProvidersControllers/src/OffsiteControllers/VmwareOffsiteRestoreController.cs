using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Attributes.Injection;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.EventArgs;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.Common;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Helpers.Controllers.SubAgent;
using Lannoto.Contracts.Interfaces.Backup;
using Lannoto.Contracts.Interfaces.BackupRestore.Helpers;
using Lannoto.Contracts.Interfaces.Connection;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
	/// <summary>
	/// Controller for performing vmware restore operations.
	/// </summary>
	public class VmwareOffsiteRestoreController : BaseOffsiteRestoreController
	{
		private IVmwareRestoreProvider vmwareRestoreProvider;

		/// <summary>
		/// Controller for performing vmware restore operations.
		/// </summary>
		/// <param name="job">Job associated with this restore operation.</param>
		/// <param name="providerFactory">Common provider factory.</param>
		/// <param name="serverProviderFactory">A backup server provider factory instance</param>
		/// <param name="logProvider">Logger object for this controller to use.</param>
		/// <param name="remote">True if the controller is operating remotely.</param>
		/// <param name="remoteInvokerAddress">Remote path of caller esle null.</param>
		public VmwareOffsiteRestoreController(Job job, IProviderFactory providerFactory,
			IBackupServerProviderFactory serverProviderFactory,
			ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
			: base(job, providerFactory, serverProviderFactory, logProvider, remote, remoteInvokerAddress)
		{

		}

		private void GetConfigFile()
		{
			const string functionName = nameof(GetConfigFile);
			// First throws if the session has no config entry, so a session without one fails
			// before any transfer starts.
			var configFile = SessionVm.Files.First(file => file.Key == FileAndFolderNames.ConfigPath);
			//get the config file
			var options = new DataTransferProperties.WcfOptions
			{
				ServerSide = false,
				ServerBackupLocation = ServerBackupLocation,
				PushToClient = null,
				WanConnectionDetails = ConnectionDetails,
				SessionId = SessionId,
				VmId = SessionVm.ID,
				FileId = configFile.ID
			};

			// A new GUID suffix gives each restore its own temporary config file name in the
			// shared temporary folder.
			var configFilePath = Lannoto.Base.IO.Paths.Combine(
				TemporaryFolderProvider.FolderPath, FileAndFolderNames.ConfigFile + Guid.NewGuid());

			// All treatment flags are passed, so the transfer can undo compression or encryption
			// whatever the stored file used.
			var descriptor = DataTransferDescriptor.GetRestoreDescriptor("", configFilePath, false,
				SessionVm.VersionTimeStamp,
				Treatment.TreatmentType.None | Treatment.TreatmentType.Compressed | Treatment.TreatmentType.Encrypted,
				"", DecryptionKey, "", false, false, options, ProviderFactory.PathTimestampProvider, Logger);
			var provider = ProviderFactory.GetDataTransferProviderInstance(descriptor);
			provider.ProcessFile(functionName);

			BaseResult result;
			// Polls once a second until the transfer leaves InProgress; there is no timeout or
			// abort check in this loop.
			do
			{
				Thread.Sleep(1000);
				result = provider.GetResult();
			} while (result == BaseResult.InProgress);

			// Any result other than Success, Failed or Cancelled is treated as an error.
			switch (result)
			{
				case BaseResult.Failed:
					throw provider.GetException();
				case BaseResult.Cancelled:
					throw new OperationCanceledException();
				case BaseResult.Success:
					using (var ms = new MemoryStream())
					{
						//extract the config file from the store
						Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");
						using (var fileStream = new AltFileStream(
							configFilePath,
							AltFileStream.OpenMode.Read))
						{
							// The whole file is read in one call, so its length must fit in an int
							// (under 2 GB).
							var buffer = new byte[fileStream.Length];
							fileStream.Read(buffer, 0, (int)fileStream.Length);
							ms.Write(buffer, 0, (int)fileStream.Length);

							// The provider is built from the config bytes, and every non-config
							// file name with its timestamp stripped is passed as the disk list.
							vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger,
								OffsiteRestoreParameters.RestoreToHost, RestoredVirtualMachine.VirtualMachineName, ms,
								OffsiteRestoreParameters.DisableNicCard, OffsiteRestoreParameters.DataStoreName,
								SessionVm.Files.Where(f => f.Key != FileAndFolderNames.ConfigPath)
									.Select(f => f.FileNameWithoutTimestamp)
									.ToList());
						}
						Log(MethodBase.GetCurrentMethod().Name, "Got provider");
					}
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Platform specific functionality.
		/// </summary>
		protected override void PlatformSpecificCalls()
		{
		}

		/// <summary>
		/// Performs the file restore.
		/// </summary>
		protected override void RestoreFiles()
		{
			const string functionName = nameof(RestoreFiles);
			Log(functionName, $"Entered {functionName}...");
			// The restore provider must exist before PrepareRestore and GetRestoreStream are
			// called below.
			GetConfigFile(); //create the VMware restore provider
			CheckControllerAbort();
			// Stays false unless every file finishes, and tells ReleaseRestore whether to keep the
			// restored machine.
			bool committed = false;

			try
			{
				Log(functionName, $"Preparing restore...");
				//prepare the restore
				bool nicDisabled;
				// The provider sets nicDisabled when the machine is recreated without a working
				// network card.
				vmwareRestoreProvider.PrepareRestore(out nicDisabled);

				if (nicDisabled)
				{
					// Add warning message that user needs to re-create nic card on the restore virtual machine.
					var errorMessage =
						ErrorMessageHandler.BuildFromException(
							DateTime.Now,
							new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"),
							Job.ID,
							ErrorMessageOperationType.OffsiteRestore,
							ErrorMessageSeverity.Warning,
							false);

					// Added as a warning, so the restore still goes on and can still succeed.
					AddErrorMessage(errorMessage);
				}

				//iterate over all selected files	
				int currentlyLoggedMinute = -1;
				Log(functionName, "Starting to process file list...");
				ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
				ProgressObject.Total = 0;
				// Counts the same filtered set the loop below walks, so FileCurrent reaches
				// exactly FileTotal.
				ProgressObject.FileTotal = SessionVm.Files
					.Count(file => file.Key != FileAndFolderNames.ConfigPath);
				SetProgressObject(ProgressObject, false);

				foreach (var file in SessionVm.Files
					.Where(file => file.Key != FileAndFolderNames.ConfigPath))
				{
					// Checked before each file, so an abort stops between disks as well as during
					// a transfer.
					CheckControllerAbort();
					Logger.StartRegion(Logger.GetTypeMethodLabel(
						GetType().ToString(), functionName),
						"Processing restore of file: " + file.LocalBackupFilePath);

					try
					{
						Log(functionName,
							"Backup location = " + file.FileNameWithoutTimestamp);
						ProgressObject.FileCurrent += 1;
						ProgressObject.ShowMarquee = true;
						ProgressObject.AllowAbort = true;
						ProgressObject.CurrentFilePath = file.LocalBackupFilePath;
						ProgressObject.ShowingCurrentInBytes = false;
						SetProgressObject(ProgressObject, false);

						//get the destination stream
						using (var fileStream = vmwareRestoreProvider.GetRestoreStream(file.Key))
						{
							// The VMWare web service returns the available disk space (provisioned size for thick disks, and off actual space for thin provisioned disks)
							// This will get the data store free space
							Log(MethodBase.GetCurrentMethod().Name,
								"Checking free space on datastore in case of thin provisioned disks");
							// Read again for each file, so each disk is checked against current
							// free space after earlier disks have used some.
							var freespace = ProviderFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(
								OffsiteRestoreParameters.RestoreToHost,
								OffsiteRestoreParameters.DataStoreName);
							Log(MethodBase.GetCurrentMethod().Name, "Free space = " + freespace);

							DataTransferProperties.WcfOptions options = new DataTransferProperties.WcfOptions
							{
								ServerSide = false,
								ServerBackupLocation = ServerBackupLocation,
								PushToClient = null,
								WanConnectionDetails = ConnectionDetails,
								SessionId = SessionId,
								VmId = SessionVm.ID,
								FileId = file.ID
							};

							// Only delta files need a persistent temporary folder, and it is
							// deleted only after that file succeeds.
							IPersistentTemporaryFolderProvider tempFolder =
								SourceFileTypes.IsFileDeltaType(file.OriginalFilePath)
									? ProviderFactory.GetIPersistentTempFolderProvider(Logger,
										FileAndFolderNames.DataTransferTemp)
									: null;

							var descriptor = DataTransferDescriptor.GetRestoreDescriptor("", fileStream,
									SourceFileTypes.IsFileDeltaType(file.OriginalFilePath),
									SessionVm.VersionTimeStamp,
									Treatment.TreatmentType.None | Treatment.TreatmentType.Compressed | Treatment.TreatmentType.Encrypted,
									tempFolder == null ? "" : tempFolder.FolderPath, DecryptionKey, "",
									false, OffsiteRestoreParameters.RestoreWithChecksumVerifications, freespace,
									options, ProviderFactory.PathTimestampProvider, Logger);
							var dtProvider = ProviderFactory.GetDataTransferProviderInstance(descriptor);

							// Monitor backup progress to update the UI via a progress event handler
							dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;

							dtProvider.ProcessFile(functionName);

							BaseResult result;
							do
							{
								Thread.Sleep(1000);
								// Progress is pulled by polling as well as pushed by the event, so
								// the UI still moves if events stop.
								CommonDtProgressHandler(dtProvider.GetProgress());

								result = dtProvider.GetResult();

								// Keep a server-client time sync every 10 minutes
								if (DateTime.Now.Minute%10 == 0 && DateTime.Now.Minute != currentlyLoggedMinute)
								{
									currentlyLoggedMinute = DateTime.Now.Minute;
									vmwareRestoreProvider.GetServerTime();
								}

								// Can throw on abort, which skips the unsubscribe below and leaves
								// the handler attached to this provider.
								CheckAbortPauseThrottle(dtProvider);

							} while (result == BaseResult.InProgress);

							dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

							switch (result)
							{
								case BaseResult.Success:
									tempFolder?.Delete();
									break;
								case BaseResult.Failed:
									throw dtProvider.GetException();
								case BaseResult.Cancelled:
									throw new OperationCanceledException();
								default:
									throw new ArgumentOutOfRangeException();
							}
						}
					}
					finally
					{
						Logger.EndRegion(Logger.GetTypeMethodLabel(
							GetType().ToString(), functionName));
					}
				}
				// Reached only when no file threw, so a partial restore is never released as
				// committed.
				committed = true; //no exceptions so this restore is committed
			}
			finally
			{
				//must call release restore to release the VMware won
				try
				{
					Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
					vmwareRestoreProvider.ReleaseRestore(committed);
					Log(MethodBase.GetCurrentMethod().Name, "Done");
				}
				catch (Exception e)
				{
					//keep exception if there is one in progress, it is more significant
					if (committed)
					{
						// With committed true there is no earlier exception, so the release
						// failure itself is rethrown.
						throw;
					}
					//log the exception from release only (exception in progress is more significant
					Log(MethodBase.GetCurrentMethod().Name,
						"ADDITIONAL ERROR WHEN RELEASING RESTORE", e);
				}
			}
		}

		private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
		{
			// Events may come without progress data; these are ignored.
			if (e.DataTransferProgress != null)
			{
				CommonDtProgressHandler(e.DataTransferProgress);
			}
		}
	}
}
