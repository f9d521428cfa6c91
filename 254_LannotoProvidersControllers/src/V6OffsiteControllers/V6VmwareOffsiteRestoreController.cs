/*
 * Restores a VMware virtual machine from an offsite backup session. RestoreFiles first downloads
 * the session's configuration file to a temporary path and uses its bytes to build a VMware
 * restore provider. It then prepares the restore, streams each remaining session file through a
 * data transfer provider into a restore stream that the VMware provider supplies, and finally
 * releases the restore, telling it whether every file succeeded. Each transfer is started and then
 * polled once a second until it leaves the Busy state. The vmwareRestoreProvider field is set only
 * by GetConfigFile, so GetConfigFile must run before anything else uses the field.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.Errors;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Treatment;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings.Logging.DataTransfer;
using Job = Lannoto.Contracts.Data.Jobs.Job;

namespace Lannoto.Providers.Controllers.V6OffsiteControllers
{
	[Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
	public class V6VmwareOffsiteRestoreController : V6BaseOffsiteRestoreController
    {
        public V6VmwareOffsiteRestoreController(Job job, IProviderFactory providerFactory, IBackupServerProviderFactory serverProviderFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, Contracts.Interfaces.Logging.ILogProviderFactory logProviderFactory, ILogProvider logProvider)
            : base(job, providerFactory, serverProviderFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            //do nothing, links to base
        }
		/// <summary>
		/// Assigned only when the configuration file download succeeds; RestoreFiles uses it from
		/// PrepareRestore through ReleaseRestore.
		/// </summary>
		private IVmwareRestoreProvider vmwareRestoreProvider;

		private void GetConfigFile()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			// First throws if the session has no file keyed as the configuration path, so a
			// session without one fails here before any transfer starts.
			SessionVmFile vmConfigFile = SessionVm.Files.First(file => file.Key == Resources.Strings.FileAndFolderNames.ConfigPath);
			DataTransferProperties.WcfOptions wcfOptions = new DataTransferProperties.WcfOptions
			{
				ServerSide = false,
				ServerBackupLocation = ServerBackupLocation,
				PushToClient = null,
				WanConnectionDetails = ConnectionDetails,
				SessionId = SessionId,
				VmId = SessionVm.ID,
				FileId = vmConfigFile.ID
			};

			// The GUID suffix gives each download its own file name, so repeated restores into the
			// same temporary folder do not overwrite one another.
			string configFilePath = Paths.Combine(TemporaryFolderProvider.FolderPath, Resources.Strings.FileAndFolderNames.ConfigFile + Guid.NewGuid());
			// The configuration file is requested as a plain file: not a delta type, with no
			// temporary folder and without checksum verification.
			DataTransferDescriptor dataTransferDescriptorConfigFile = DataTransferDescriptor.GetRestoreDescriptor("", configFilePath, false, SessionVm.VersionTimeStamp, TreatmentType.File, "", DecryptionKey, "", false, false, wcfOptions, ProviderFactory.PathTimestampProvider, Logger);
			IDataTransferProvider provider = ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptorConfigFile);

			provider.ProcessFile(methodName);
			// GetResult is polled once a second until the transfer stops reporting Busy; no abort
			// check is made during this wait.
			BaseResult result;
			do
			{
				Thread.Sleep(1000);
				result = provider.GetResult();
			} while (result == BaseResult.Busy);

			// Busy cannot reach this switch, so any result other than Error, Aborted or Success is
			// rejected as out of range.
			switch (result)
			{
				case BaseResult.Error:
					throw provider.GetException();
				case BaseResult.Aborted:
					throw new OperationCanceledException();
				case BaseResult.Success:
					using (MemoryStream memoryStream = new MemoryStream())
					{
						Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");
						using (AltFileStream inputStream = new AltFileStream(configFilePath, AltFileStream.OpenMode.ReadOnly))
						{
							byte[] ba = new byte[inputStream.Length];
							// The whole configuration file is read into memory, and the length is
							// cast to int, so its size must fit in an int.
							inputStream.Read(ba, 0, (int) inputStream.Length);
							memoryStream.Write(ba, 0, (int) inputStream.Length);
							IConfigurationProvider configProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);
							// The configuration file itself is excluded from the list of file
							// names given to the VMware provider, because it is not one of the
							// files to restore.
							vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger, OffsiteRestoreParameters.RestoreToHost, RestoredVirtualMachine.VirtualMachineName, memoryStream, OffsiteRestoreParameters.DisableNicCard, configProvider, OffsiteRestoreParameters.DataStoreName, SessionVm.Files.Where(f => f.Key != Resources.Strings.FileAndFolderNames.ConfigPath).Select(f => f.FileNameWithoutTimestamp).ToList(), null);
						}

						Log(MethodBase.GetCurrentMethod().Name, "Got provider");
					}
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		protected override void PlatformSpecificCalls()
		{
			//DO NOTHING
		}

		protected override void RestoreFiles()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Entered RestoreFiles...");
			// If GetConfigFile throws, the try below is never entered, so ReleaseRestore is not
			// called for a restore that was never prepared.
			GetConfigFile();
			CheckControllerAbort();
			// Set only after every file has transferred; ReleaseRestore uses it to tell a finished
			// restore from a failed or aborted one.
			bool success = false;
			try
			{
				Log(methodName, "Preparing restore...");
				bool vmWareRestoreNicWarning;
				vmwareRestoreProvider.PrepareRestore(out vmWareRestoreNicWarning);
				// A NIC warning is recorded as a warning-severity message and the restore
				// continues.
				if (vmWareRestoreNicWarning)
				{
					ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Warning, false);
					AddErrorMessage(errorMessage);
				}

				// Holds the minute of the last GetServerTime call; it starts at -1, which matches
				// no real minute, so the first qualifying minute always triggers a call.
				int lastCheckMinute = -1;
				Log(methodName, "Starting to process file list...");

				ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
				ProgressObject.Total = 0;
				// Counted with the same filter as the loop below, so FileTotal matches the number
				// of files actually processed.
				ProgressObject.FileTotal = SessionVm.Files.Count(file => file.Key != Resources.Strings.FileAndFolderNames.ConfigPath);
				SetProgressObject(ProgressObject);

				foreach (SessionVmFile sessionVmFile in SessionVm.Files.Where(file => file.Key != Resources.Strings.FileAndFolderNames.ConfigPath))
				{
					CheckControllerAbort();
					Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Processing restore of file: " + sessionVmFile.LocalBackupFilePath);
					try
					{
						Log(methodName, "Backup location = " + sessionVmFile.FileNameWithoutTimestamp);
						// Incremented before the transfer starts, so the first file shows as 1 of
						// FileTotal.
						ProgressObject.FileCurrent++;
						ProgressObject.ShowMarquee = true;
						ProgressObject.AllowAbort = true;
						ProgressObject.CurrentFilePath = sessionVmFile.LocalBackupFilePath;
						ProgressObject.ShowingCurrentInBytes = false;
						SetProgressObject(ProgressObject);
						using (Stream restoreStream = vmwareRestoreProvider.GetRestoreStream(sessionVmFile.Key, Job.HostOperatingSystem))
						{
							//free space on datastore is checked in case of thin provisioned disk format
							Log(MethodBase.GetCurrentMethod().Name, "Checking free space on datastore in case of thin provisioned disks");
							// The datastore's free space is read again for every file, so space
							// used by earlier disks is taken into account.
							long datastoreFreeSpace = ProviderFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(OffsiteRestoreParameters.RestoreToHost, OffsiteRestoreParameters.DataStoreName);
							Log(MethodBase.GetCurrentMethod().Name, "Free space = " + datastoreFreeSpace);
							DataTransferProperties.WcfOptions wcfOptions = new DataTransferProperties.WcfOptions
							{
								ServerSide = false,
								ServerBackupLocation = ServerBackupLocation,
								PushToClient = null,
								WanConnectionDetails = ConnectionDetails,
								SessionId = SessionId,
								VmId = SessionVm.ID,
								FileId = sessionVmFile.ID
							};
							// Only delta-type files get a persistent temporary folder; other files
							// pass an empty folder path to the descriptor.
							IPersistentTemporaryFolderProvider persistentTemporaryFolderProvider = SourceFileTypes.IsFileDeltaType(sessionVmFile.OriginalFilePath) ? ProviderFactory.GetIPersistentTempFolderProvider(Logger, Resources.Strings.FileAndFolderNames.DataTransferTemp) : null;
							DataTransferDescriptor dataTransferDescriptor = DataTransferDescriptor.GetRestoreDescriptor("", restoreStream, SourceFileTypes.IsFileDeltaType(sessionVmFile.OriginalFilePath), SessionVm.VersionTimeStamp, TreatmentType.File, persistentTemporaryFolderProvider == null ? "" : persistentTemporaryFolderProvider.FolderPath, DecryptionKey, "", false, OffsiteRestoreParameters.RestoreWithChecksumVerifications, datastoreFreeSpace, wcfOptions, ProviderFactory.PathTimestampProvider, Logger);
							IDataTransferProvider provider = ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);
							provider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;
							provider.ProcessFile(methodName);

							BaseResult result;
							do
							{
								Thread.Sleep(1000);
								CommonDtProgressHandler(provider.GetProgress());
								result = provider.GetResult();
								// GetServerTime is called at most once within each minute that is
								// a multiple of ten. For example, polls at 10:20:01 and 10:20:02
								// call it once, and the next call comes at 10:30.
								if (DateTime.Now.Minute % 10 == 0)
								{
									if (DateTime.Now.Minute != lastCheckMinute)
									{
										lastCheckMinute = DateTime.Now.Minute;
										vmwareRestoreProvider.GetServerTime();
									}
								}

								// Checking for abort inside the poll lets a cancel request
								// interrupt a long file transfer instead of waiting for it to
								// finish.
								CheckControllerAbort();
							} while (result == BaseResult.Busy);

							provider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

							switch (result)
							{
								case BaseResult.Error:
									throw provider.GetException();
								case BaseResult.Aborted:
									throw new OperationCanceledException();
								case BaseResult.Success:
									// The temporary folder for delta files is deleted only after a
									// successful transfer.
									persistentTemporaryFolderProvider?.Delete();
									break;
								default:
									throw new ArgumentOutOfRangeException();
							}
						}
					}
					finally
					{
						// Closes the logging region opened for this file even when the transfer
						// throws, so regions stay paired.
						Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName));
					}
				}
				success = true;
			}
			finally
			{
				// The release runs whether the restore succeeded, failed or was aborted.
				try
				{
					Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
					vmwareRestoreProvider.ReleaseRestore(success);
					Log(MethodBase.GetCurrentMethod().Name, "Done");
				}
				catch (Exception ex)
				{
					// A release error is rethrown only when the restore itself succeeded.
					// Otherwise it is only logged, so the exception that stopped the restore is
					// the one that propagates.
					if (success)
					{
						throw;
					}

					Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
				}
			}
		}

		/// <summary>
		/// Progress pushed by the transfer provider goes to the same handler that the polling loop
		/// uses; events without progress data are ignored.
		/// </summary>
		private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
		{
			if (e.DataTransferProgress != null)
			{
				CommonDtProgressHandler(e.DataTransferProgress);
			}
		}
    }
}
