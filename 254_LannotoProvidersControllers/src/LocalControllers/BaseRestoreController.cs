/*
 * Runs the shared skeleton of a local restore job. DoWork checks for cancellation and creates a
 * temporary folder. InitialiseParameters then resolves the preloaded config, the restore
 * parameters, the password, the repository folders and the restore provider. After a license
 * check, DoWork calls PreRestoreOperations, PlatformSpecificPreRestoreOperations, the abstract
 * MainRestoreOperations and PostRestoreOperations in that order. Each step fills protected fields
 * that later steps read, so the order cannot change. Exceptions are sorted by root type into a
 * result and an error message, and a nested finally clears the key, releases backup data and ends
 * the log region; two static helpers load job config and save shared backup location details.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.VirtualDisks;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.HyperV.VirtualMachines;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Lannoto.Resources.Strings.OperationFiles;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Interfaces;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.PylonScreeningVm;
using Lannoto.Contracts.Data.VMBackup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Mappers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using static Lannoto.Providers.Deduplication.DedupConstants;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication;
using Lannoto.Contracts.Data.DataTransfer.Blocks;
using Lannoto.Contracts.Data.DataTransfer.Blocks.Syntheses;
using Lannoto.Contracts.Data.DataTransfer.Blocks.Transfer;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Providers.Deduplication.Blocks;
using Lannoto.Providers.Replication.PylonScreeningVm.Restore;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Utilities;

using System.ServiceModel.Channels;
using System.Threading.Tasks;
using VirtualDiskDevice = Lannoto.Base.VirtualDisks.VirtualDiskDevice;

namespace Lannoto.Providers.Controllers.LocalControllers
{
	/// <summary>
	/// Base for restore controllers: a subclass supplies MainRestoreOperations and may override the
	/// pre/post hooks and BuildOperationResult. All protected fields start empty and are filled
	/// during DoWork, so they are usable only from the hooks it calls.
	/// </summary>
	public abstract class BaseRestoreController : BaseOperationController
	{
		#region Parameters

		/// <summary>
		/// Set by SetVmBackupFolder. It is then used for the restore provider, the backup history
		/// manager, the license check and the debug file listing.
		/// </summary>
		protected string VmBackupFolder;
		protected string RealmDataFolder;
		/// <summary>
		/// Null until PreRestoreOperations fills it; BuildOperationResult treats null as zero files
		/// and zero bytes.
		/// </summary>
		protected List<BackupFile> RestoreFileList;
		protected BackupHistory BackupHistoryEntry;
		protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
		protected IRestoreProvider RestoreProvider;
		protected RestoreParameters RestoreParameters;
		/// <summary>
		/// Set only when the job carries DiskRestoreParameters; that same object is also placed in
		/// RestoreParameters.
		/// </summary>
		protected DiskRestoreParameters DiskRestorePareameters;
		protected IBackupHistoryManager BackupHistoryManager;
		/// <summary>
		/// Comes from the parameters or the preloaded config; PreRestoreOperations derives EncKey
		/// from it only when the chosen history entry has an ECHash.
		/// </summary>
		protected string Password;
		protected RestorePreloadedConfig RestorePreloadedConfig;
		/// <summary>
		/// Stays null for backups without an ECHash; DoWork's finally clears and nulls it on every
		/// path.
		/// </summary>
		protected Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey EncKey;
		protected string CustomerId;
		protected IConfigurationProvider ConfigurationProvider;
		protected RepositoryProvider RepoProvider;
		/// <summary>
		/// Tags every error message built in this class; InitialiseParameters switches it for
		/// screened VM restores.
		/// </summary>
		protected ErrorMessageOperationType RestoreErrorMessageOperationType = ErrorMessageOperationType.RestoreSingleFile;

		#endregion Parameters

		#region Constructor ctor

		protected BaseRestoreController(Contracts.Data.Jobs.Job job,Contracts.Interfaces.IProviderFactory providerFactory,Contracts.Interfaces.PathBuilders.IControllerLoggerPathBuilder controllerLoggerPathBuilder,ILogProviderFactory logProviderFactory,ILogProvider logProvider) : base(job,providerFactory,controllerLoggerPathBuilder,logProviderFactory,logProvider)
		{
			// The null check covers only this trace call; logProvider is passed to the base
			// constructor either way.
			if(logProvider != null)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),"ctor"),"Instantiating BaseRestoreController");
			}
		}

		#endregion Constructor ctor

		#region Methods

		protected abstract void MainRestoreOperations();
		/// <summary>
		/// Records a warning without failing the job: WarningIcon set here is passed by DoWork to
		/// BuildOperationResult on the success path, so a successful result gets HasWarnings true.
		/// </summary>
		protected void AddCorruptionWarning()
		{
			AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now,new Exception("ALTERR_RESTORECORRUPTION_001"),Job.ID,RestoreErrorMessageOperationType,ErrorMessageSeverity.Warning),false);
			WarningIcon = true;
		}
		/// <summary>
		/// Needs ConfigurationProvider, TemporaryFolderProvider, RestoreParameters and CustomerId
		/// already set, which is why InitialiseParameters calls it last. It opens the realm for the
		/// restore location, runs the VM health check for the requested version time, then reads
		/// the VM folder and realm data folder from the selected realm path provider.
		/// </summary>
		private void SetVmBackupFolder()
		{
			RepoProvider = new RepositoryProvider(ConfigurationProvider,TemporaryFolderProvider.FolderPath,Logger);
			RepoProvider.OpenRealmFolder(RestoreParameters.RestoreFromLocation.ToString());
			RepoProvider.CheckVmHealthForRestore(CustomerId,Job.ClusterId,Job.VirtualMachineSystemId,RestoreParameters.VersionTime);
			VmBackupFolder = RepoProvider.SelectedRealmPathProvider.GetVmFolder(CustomerId,Job.ClusterId,Job.VirtualMachineSystemId);
			RealmDataFolder = RepoProvider.SelectedRealmPathProvider.DataFolder;
			Logger.Trace(this,MethodBase.GetCurrentMethod(),"Calculated VM backup folder as: "+this.VmBackupFolder);
		}

		/// <summary>
		/// Fills the controller state in a fixed order: progress, preloaded config, typed
		/// parameters, validation, retrospective, password, then configuration provider, backup
		/// location, folders and restore provider. Any validation failure throws, and DoWork turns
		/// that into a Failure result.
		/// </summary>
		private void InitialiseParameters()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;

			ProgressObject = new Contracts.Data.Controllers.BaseProgressObject
			{
				AllowAbort=false,
				AllowPause=false,
				ShowMarquee=true,
				CurrentOperationCode="RESTORE",
				CurrentSubOperationCode="PREPARING"
			};
			SetProgressObject(ProgressObject);

			// The 'as' cast gives null when no config was preloaded or it has another type; the
			// config is then loaded from the database and stored back on the job so later readers
			// see the same object.
			RestorePreloadedConfig = Job.PreloadedConfig as Contracts.Data.Jobs.PreloadedConfig.RestorePreloadedConfig;
			if(RestorePreloadedConfig == null)
			{
				Log(MethodBase.GetCurrentMethod().Name,"PreloadedConfig is NULL. Must call GetConfigurationData");
				// GetConfigurationData casts OperationParameters to RestoreParameters itself, and
				// it runs before the type check below.
				RestorePreloadedConfig = GetConfigurationData(Job,ProviderFactory.Config,ProviderFactory.LicensingProvider,Logger) as Contracts.Data.Jobs.PreloadedConfig.RestorePreloadedConfig;
				this.Job.PreloadedConfig = RestorePreloadedConfig;
			}
			Log(MethodBase.GetCurrentMethod().Name,"PreloadedConfig cast to RestorePreloadedConfig");
			#region Parameters

			if(this.Job.OperationParameters == null)
			{
				throw new ArgumentNullException(this.Job.GetType().ToString(),"BaseOperationParameters are not not set to an instance");
			}
			else
			{
				// Uses an exact type comparison, so any parameter type other than these two is
				// rejected here, even one derived from RestoreParameters.
				Type t = this.Job.OperationParameters.GetType();

				if(t == typeof(RestoreParameters))
				{
					RestoreParameters = Job.OperationParameters as RestoreParameters;
				}
				else if(t == typeof(DiskRestoreParameters))
				{
					DiskRestorePareameters = Job.OperationParameters as DiskRestoreParameters;
					// Putting the disk parameters into RestoreParameters as well lets the rest of
					// the class read a single field for both job kinds.
					RestoreParameters = (RestoreParameters)DiskRestorePareameters;
				}
				else
				{
					throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters or DiskRestoreParameters ");
				}
			}
			if(this.Job.JobType.OperationType == Contracts.Data.Jobs.JobOperationType.PylonScreenedVMRestore)
			{
				RestoreErrorMessageOperationType = ErrorMessageOperationType.RestoreFromScreenedVMBackup;
			}

			if(RestoreParameters == null)
			{
				throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
			}
			else if(RestoreParameters.RestoreFromLocation == null)
			{
				// A missing source location gives scheduled jobs the coded error
				// ALTERR_BASERESTORECONTROLLER_010; other triggers get a NullReferenceException
				// naming the property.
				if(Job.TriggerType == Lannoto.Contracts.Data.Jobs.TriggerType.Scheduled)
				{
					throw new Exception("ALTERR_BASERESTORECONTROLLER_010");
				}
				else
				{
					throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
				}
			}
			// Server backup locations are refused before any repository work starts.
			if(RestoreParameters.RestoreFromLocation is Contracts.Data.Config.ServerBackupLocation)
			{
				Log(MethodBase.GetCurrentMethod().Name,"Cannot restore from a Server Backup Location. Use Offsite Restore instead");
				throw new Exception("ALTERR_BASERESTORECONTROLLER_001");
			}

			// SpecifyKind only relabels the value; it does not convert it. For example, 10:00 with
			// Local kind becomes 10:00 with Utc kind. The health check and the GlobalUtc history
			// lookup both read this value.
			RestoreParameters.VersionTime = DateTime.SpecifyKind(RestoreParameters.VersionTime,DateTimeKind.Utc);

			// The retrospective records the source host and VM from the job, and the target host,
			// new VM name and source location from the parameters.
			Job.OperationRetrospective = new RestoreRetrospective()
			{
				OriginalHost=new Contracts.Data.Config.Host()
				{
					ID=Job.HostId,
					HostName=Job.HostName,
					HostLabel=Job.HostLabel,
					HostType=Job.HostType
				},
				RestoreToHost=RestoreParameters.RestoreToHost,
				OriginalVirtualMachine=new Contracts.Data.Config.VirtualMachine
				{
					ID=Job.VirtualMachineDbId,
					VirtualMachineSystemId=Job.VirtualMachineSystemId
				},
				RestoredAsVirtualMachine=new Contracts.Data.Config.VirtualMachine
				{
					VirtualMachineName=RestoreParameters.NewRestoreVmName
				},
				RestoredFromLocation=RestoreParameters.RestoreFromLocation
			};

			Log(MethodBase.GetCurrentMethod().Name,"Job OperationRetrospective set");

			if(Logger != null)
			{
				Log(methodName,"RestoreParams VM Name: "+RestoreParameters.OldRestoreVmName);
				Log(methodName,"RestoreParams NewRestoreVmName: "+RestoreParameters.NewRestoreVmName);
				Log(methodName,"RestoreParams Version: "+RestoreParameters.VersionTime.ToLongDateString()+" "+RestoreParameters.VersionTime.ToLongTimeString());
				Log(methodName,"RestoreParams Overwrite: "+RestoreParameters.Overwrite.ToString());
				Log(methodName,"RestoreParams DataStoreName: "+RestoreParameters.DataStoreName);
				Log(methodName,"RestoreParams DecryptionKey populated: "+(!string.IsNullOrEmpty(RestoreParameters.DecryptionKey)).ToString());
				Log(methodName,"RestoreParams DisableNicCard: "+RestoreParameters.DisableNicCard.ToString());
				Log(methodName,"RestoreParams FreeSpaceOverride: "+RestoreParameters.FreeSpaceOverride.ToString());
				Log(methodName,"RestoreParams LoadDecryptionKeyFromConfig: "+RestoreParameters.LoadDecryptionKeyFromConfig.ToString());
				Log(methodName,"RestoreParams MainRestorePath: "+RestoreParameters.MainRestorePath);
				Log(methodName,"RestoreParams VhdRestorePath: "+RestoreParameters.VhdRestorePath);
				Log(methodName,"RestoreParams Overwrite: "+RestoreParameters.Overwrite.ToString());
				Log(methodName,"RestoreParams RestoreFromLocation: "+RestoreParameters.RestoreFromLocation?.ToString());
				Log(methodName,"RestoreParams RestoreToHost: "+RestoreParameters.RestoreToHost.HostName);
				Log(methodName,"RestoreParams SandboxRestore: "+RestoreParameters.SandboxRestore.ToString());
				Log(methodName,"RestoreParams Customer ID: "+RestoreParameters.CustomerId);
			}

			this.CustomerId = RestoreParameters.CustomerId;
			// When the flag is off, the password comes from the parameters. When it is on, it
			// comes from the preloaded config, whose EncryptionKey GetConfigurationData fills only
			// in that case.
			if(!RestoreParameters.LoadDecryptionKeyFromConfig)
			{
				Password = RestoreParameters.DecryptionKey;
				Log(methodName,"Password set from parameters");
			}
			else if(RestorePreloadedConfig != null)
			{
				Password = RestorePreloadedConfig.EncryptionKey;
				Log(methodName,"Password loaded from config");
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name,"Cannot set password from config with a null PreloadedConfig");
				throw new Exception("ALTERR_BASERESTORECONTROLLER_002");
			}

			#endregion Parameters

			#region Init

			// Must exist before SetVmBackupFolder, which passes it to the RepositoryProvider.
			ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider,Logger);
			Log(methodName,"Preparing backup location...");

			//prepare the backup location (local, remote)
			ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider,Logger,RestoreParameters.RestoreFromLocation,false,false);

			SetVmBackupFolder();
			Log(methodName,"Calculated VM backup folder as: "+this.VmBackupFolder);

			// Built only after the VM folder is known, because it is rooted there; it also uses
			// the temporary folder path.
			RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder,RestoreParameters.RestoreFromLocation,Logger,this.TemporaryFolderProvider.FolderPath);
			Log(methodName,"Exiting "+methodName);

			#endregion Init
		}

		/// <summary>
		/// Builds the result of the restore operation.
		/// </summary>
		/// <param name="result"></param>
		/// <param name="warningIcon"></param>
		/// <returns></returns>
		protected virtual BaseOperationResult BuildOperationResult(BaseResult result,bool warningIcon = false)
		{
			// Stops the active timer and measures durations in whole seconds, truncated by the
			// long cast: 90.7 seconds from Job.OperationTime to now gives TotalDuration 90.
			// FilesProcessedCount counts only Updated files whose key is not the config path. Both
			// size totals add OriginalSize over every file in the list. A null list yields zeros,
			// so the failure and cancel paths can call this before PreRestoreOperations has run.
			Log(MethodBase.GetCurrentMethod().Name,"Building restore result: "+result.ToString());

			StopActiveTime();
			DateTime endTime = DateTime.Now;

			// Now build a more basic result for the controller to send back...
			BaseOperationResult opResult = new BaseOperationResult
			{
				TimeEnded=endTime,
				TimeStarted=Job.OperationTime,
				ActiveDuration=(long)ActiveTime.TotalSeconds,
				JobResult=result,
				TotalDuration=(long)endTime.Subtract(Job.OperationTime).TotalSeconds,
				FilesProcessedCount=(long)(RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath)),
				OriginalSizeProcessed=RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
				TreatedSizeProcessed=RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
				HasWarnings=warningIcon
			};

			return opResult;
		}

		/// <summary>
		/// Loads the backup data, picks the history entry for the requested version, builds the
		/// file list, sets up progress and, for encrypted entries, checks the password. It runs
		/// after InitialiseParameters because it needs VmBackupFolder, the temporary folder and
		/// Password.
		/// </summary>
		protected void PreRestoreOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name,"Pre-restore operations...");
			BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder,TemporaryFolderProvider.FolderPath,ProviderFactory.BackupPathProviderV7.BackupDataDbFileName,Logger);
			// DoWork's finally calls SetBackupData(false) on this manager whenever it was created;
			// the log message there describes that call as unlocking the backup data DB.
			BackupHistoryManager.GetBackupData(true);
			BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(RestoreParameters.VersionTime,Contracts.Data.DataTransfer.TimestampType.GlobalUtc,true);
			// A history entry labelled V4MIGRATED cannot be restored with checksum verification
			// turned on.
			if(BackupHistoryEntry.Label == "V4MIGRATED" && RestoreParameters.RestoreWithChecksumVerifications)
			{
				throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
			}
			RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();
			// Only Updated files count toward the progress total. For example, updated files of
			// 10, 20 and 30 bytes give Total 60, whatever the size of the files that were not
			// updated.
			ProgressObject.Total = RestoreFileList.Where(file => file.Updated).Sum(file => file.OriginalSize);
			ProgressObject.Current = 0;
			SetProgressObject(ProgressObject);

			// A non-empty ECHash marks the version as encrypted; an empty one skips key derivation
			// and leaves EncKey null.
			if(!string.IsNullOrEmpty(BackupHistoryEntry.ECHash))
			{
				//Password is required

				if(string.IsNullOrEmpty(Password))
				{
					throw new Exception("ALTERR_BASERESTORECONTROLLER_004");
				}

				// The key is derived from the password with a fixed algorithm, pepper and count.
				// Its key check value string must equal the stored ECHash, otherwise the wrong
				// password fails the job with ALTERR_BASERESTORECONTROLLER_011.
				EncKey = Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey.Create(Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.AES128,Password,Contracts.Data.DataTransfer.Constants.DedupPwdPepper,100000);
				string key = EncKey.GenerateKeyCheckValue().ToString();
				if(BackupHistoryEntry.ECHash != key)
				{
					// The password provided is invalid
					throw new Exception("ALTERR_BASERESTORECONTROLLER_011");
				}
			}
		}

		/// <summary>
		/// Switches progress to the completing stage with a marquee, no abort and FileTotal reset
		/// to 0; subclasses may override it to add their own final steps.
		/// </summary>
		protected virtual void PostRestoreOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name,"Post restore operations...");
			ProgressObject.CurrentSubOperationCode="COMPLETINGRESTORE";
			ProgressObject.ShowMarquee=true;
			ProgressObject.AllowAbort=false;
			ProgressObject.FileTotal=0;
			SetProgressObject(ProgressObject);
		}

		/// <summary>
		/// Any platform specific restore operations that need to be done.
		/// </summary>
		protected virtual void PlatformSpecificPreRestoreOperations() { }

		/// <summary>
		/// Entry point of the job. It returns one BaseOperationResult of Success, Failure,
		/// Cancelled or a ControllerException's own result, and does cleanup and error reporting in
		/// a nested finally.
		/// </summary>
		protected override BaseOperationResult DoWork()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			ErrorMessage possibleMainErrorMessage = null;
			BaseOperationResult opResult = null;
			// Reset so the finally block can tell whether a temporary folder was created in this
			// run.
			TemporaryFolderProvider = null;

			try
			{
				Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(),methodName),"Restore Controller: Virtual Machine = "+Job.VirtualMachineSystemId+" ("+Job.VmName+")");
				StartActiveTime();

				// An already-cancelled job throws at once. The catch turns this into a Cancelled
				// result with a warning, and the finally later sends the replaced progress object
				// marked COMPLETED.
				if(Job.Cancelled)
				{
					ProgressObject=new Contracts.Data.Controllers.BaseProgressObject
					{
						AllowAbort=false,
						AllowPause=false,
						ShowMarquee=true,
						CurrentOperationCode="RESTORE",
						CurrentSubOperationCode="CANCELLING"
					};
					throw new OperationCanceledException();
				}

				// Created before InitialiseParameters, because SetVmBackupFolder and the restore
				// provider both use its path.
				TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger,"","");
				Log(methodName,"Using temporary folder: "+TemporaryFolderProvider.FolderPath);

				// Get the job ready to run.
				InitialiseParameters();

				Logger.DebugLogFileList(VmBackupFolder,"Pre-local restore VM file list");
				Logger.DebugLogFileList(RealmDataFolder,"Pre-local restore realm data file list");

				// Check the operation against the license...
				if(!AllowOperation(
					RestoreParameters.RestoreToHost,
					null,
					RestoreParameters.RestoreFromLocation,
					null,
					VmBackupFolder,
					out possibleMainErrorMessage
				))
				{
					// We don't have the required license level to run the operation for this VM
					opResult=BuildOperationResult(Contracts.Data.Controllers.BaseResult.Failure);
				}
				else
				{
					// PreRestoreOperations must come first because the subclass hooks rely on
					// RestoreFileList, BackupHistoryEntry and EncKey.
					PreRestoreOperations();
					PlatformSpecificPreRestoreOperations();

					MainRestoreOperations();

					PostRestoreOperations();

					// WarningIcon may have been set during the main operations, for example by
					// AddCorruptionWarning.
					opResult=BuildOperationResult(Contracts.Data.Controllers.BaseResult.Success,WarningIcon);
				}
			}
			catch(Exception ex)
			{
				Exception s = ex;
				// Unwrapping lets a cancellation or ControllerException that arrives wrapped in
				// another exception still be sorted by its root type below.
				Exception rootException = WrappedException.Unwrap(s);
				Logger.Trace(this,MethodBase.GetCurrentMethod(),"MAIN EXCEPTION IN CONTROLLER",rootException);
				OperationCanceledException oce = rootException as OperationCanceledException;
				ControllerException controllerException = rootException as ControllerException;

				// A ControllerException carries its own error message and result, which are kept;
				// only a top-level item is added.
				if(controllerException != null)
				{
					possibleMainErrorMessage=controllerException.ErrorMessage;
					possibleMainErrorMessage.AddTopLevelItem("ALTERR_BASERESTORECONTROLLER_006");
					opResult=BuildOperationResult(controllerException.BaseResult);
				}
				else if(oce != null) //operation cancelled
				{
					// Cancellation is reported with Warning severity and a Cancelled result with
					// the warning icon set.
					possibleMainErrorMessage=ErrorMessageHandler.BuildFromException(DateTime.Now,new Exception("ALTERR_BASERESTORECONTROLLER_007"),Job.ID,RestoreErrorMessageOperationType,ErrorMessageSeverity.Warning,true);
					opResult=BuildOperationResult(BaseResult.Cancelled,true); //warning Icon (could have errors)
				}
				else //EXCEPTION BUT NOT OPEARTION CANCELLED
				{
					// Any other exception becomes a Failure, with the root exception kept as the
					// inner exception of the reported error.
					possibleMainErrorMessage=ErrorMessageHandler.BuildFromException(DateTime.Now,new Exception("ALTERR_BASERESTORECONTROLLER_008",rootException),Job.ID,RestoreErrorMessageOperationType,ErrorMessageSeverity.Error);
					opResult=BuildOperationResult(BaseResult.Failure);
				}
			}
			finally
			{
				// Cleanup has its own try so that a failure here is reported instead of escaping.
				// In that case a Success result is downgraded to Failure, while a Failure or
				// Cancelled result is kept.
				try
				{
					// Wipe the encryption key from memory...
					if(EncKey != null)
					{
						EncKey.Clear();
						EncKey=null;
					}

					// Blindly add any messages from the higher level exception catching to the log!
					if(possibleMainErrorMessage != null)
					{
						// Host and VM identity fields are copied from the job, with empty strings
						// in place of nulls.
						possibleMainErrorMessage.HostGuid=Job.HostId ?? "";
						possibleMainErrorMessage.HostName=Job.HostName ?? "";
						possibleMainErrorMessage.VmGuid=Job.VirtualMachineSystemId ?? "";
						possibleMainErrorMessage.VmName=Job.VmName ?? "";

						Log(methodName,"MAIN EXCEPTION: Adding main error message object:");
						// Add the error message to error model, but don't worry about
						// inserting it into the database (UpdateJob() will do this for us).
						AddErrorMessage(possibleMainErrorMessage,false);
					}

					if(BackupHistoryManager != null)
					{
						try
						{
							BackupHistoryManager.SetBackupData(false); //do not save backup data in case of exception
						}
						catch(Exception ex)
						{
							// A failure to release the backup data is built as an Error and then
							// lowered to a Warning; it does not change opResult.
							Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(),methodName),"ADDITIONAL EXCEPTION (WARNING): Cannot unlock backup data DB after restore",ex);
							ErrorMessage work = ErrorMessageHandler.BuildFromException(DateTime.Now,new Exception("ALTERR_BASERESTORECONTROLLER_005",ex),Job.ID,RestoreErrorMessageOperationType,ErrorMessageSeverity.Error);
							work.Severity=ErrorMessageSeverity.Warning;
							AddErrorMessage(work,false);
						}
					}

					if(TemporaryFolderProvider != null)
					{
						// The temporary folder is disposed only when the result is Success;
						// Failure, Cancelled or a missing result leave it undisposed.
						if(opResult != null && opResult.JobResult == BaseResult.Success)
						{
							//the restore was successful
							TemporaryFolderProvider.Dispose();
						}
					}

					ProgressObject.CurrentSubOperationCode="COMPLETED";
					SetProgressObject(ProgressObject);
				}
				catch(Exception ex)
				{
					// The log text marks the error as the main one when the job had succeeded so
					// far, and as an additional one when a failure or cancellation is already
					// recorded.
					Log(MethodBase.GetCurrentMethod().Name,opResult != null && opResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
					ErrorMessage work = ErrorMessageHandler.BuildFromException(DateTime.Now,new Exception("ALTERR_BASERESTORECONTROLLER_009",ex),Job.ID,RestoreErrorMessageOperationType,ErrorMessageSeverity.Error);
					AddErrorMessage(work,false);

					// Only make the job a failure if we don't already know about another
					// more major errors (cancelled, failed).
					if(opResult != null && opResult.JobResult == BaseResult.Success)
					{
						// We were successful, but have hit an error now. Treat
						// it as a failed backup
						opResult=BuildOperationResult(BaseResult.Failure);
					}
				}
				finally
				{
					// Ends the log region opened at the start of the try, on every path.
					Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(),methodName),"Restore Controller");
					if(opResult != null)
					{
						Log(MethodBase.GetCurrentMethod().Name,"CONTROLLER RESULT = "+opResult.JobResult.ToString());
					}
				}
			}
			Log(methodName,"Exiting DoWork");
			return opResult;
		}

		/// <summary>
		/// Loads the restore config from the configuration database when a job has none preloaded.
		/// It fills the master encryption key when requested, plus the license details of the
		/// source VM's host and of the target host. Licenses of any edition other than Standard are
		/// verified, and the stored details are replaced by the verified key from the out
		/// parameter. A lookup failure is logged and swallowed, leaving that field with whatever it
		/// held at that point.
		/// </summary>
		public static BasePreloadedConfig GetConfigurationData(Contracts.Data.Jobs.Job job,Contracts.Interfaces.Config.IConfig config,Contracts.Interfaces.Licensing.ILicensing licensingProvider,ILogProvider logProvider)
		{
			logProvider.Trace(MethodBase.GetCurrentMethod().Name,"Getting Configuration Data");

			LicenseDetails verifiedLicenseKey;
			CannotUseLicenseKeyReason failureReason;

			RestorePreloadedConfig config1 = new RestorePreloadedConfig();

			using(Contracts.Interfaces.Config.IConfigContext configContext = config.DbContext)
			{
				using(Contracts.Interfaces.Config.IConfigUow configUow = configContext.CreateUnitOfWork(true))
				{
					// This direct cast sits outside both try blocks, so parameters that are not
					// RestoreParameters make the whole call throw.
					if(((RestoreParameters) job.OperationParameters).LoadDecryptionKeyFromConfig)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name,"Retrieving decryption key from config db");
						config1.EncryptionKey=configUow.MasterEncryptionKeys.Get().Key;
						logProvider.Trace(MethodBase.GetCurrentMethod().Name,"Retrieved master encryption key");
					}

					try
					{
						var vm = configUow.VirtualMachines.Get(job.VirtualMachineDbId,false);
						config1.LicenseDetailsOfSourceHost=configUow.Licenses.Get(vm.LicenseId,false);
						// A missing license or a Standard edition skips verification and keeps the
						// details as fetched.
						if(config1.LicenseDetailsOfSourceHost != null && config1.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.Standard)
						{
							licensingProvider.VerifyLicenseKey(config1.LicenseDetailsOfSourceHost.SignedLicenseKey,config1.LicenseDetailsOfSourceHost.Deactivated,config1.LicenseDetailsOfSourceHost.DeactivationDate,out verifiedLicenseKey,out failureReason);
							config1.LicenseDetailsOfSourceHost=verifiedLicenseKey;
						}
					}
					catch(Exception)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name,"Failed to get source host license details.  For now we will NULL the key only.");
					}

					try
					{
						if(job.OperationParameters != null && job.OperationParameters is Contracts.Data.Jobs.OperationParameters.RestoreParameters)
						{
							var p = job.OperationParameters as Contracts.Data.Jobs.OperationParameters.RestoreParameters;
							// A null or empty target host ID skips the destination license; a null
							// RestoreToHost throws inside the try and is only logged.
							if(!string.IsNullOrEmpty(p.RestoreToHost.ID))
							{
								var h = configUow.Hosts.Get(p.RestoreToHost.ID,false);
								config1.LicenseDetailsOfDestHost=configUow.Licenses.Get(h.LicenseKeyId,false);
								if(config1.LicenseDetailsOfDestHost != null && config1.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.Standard)
								{
									licensingProvider.VerifyLicenseKey(config1.LicenseDetailsOfDestHost.SignedLicenseKey,config1.LicenseDetailsOfDestHost.Deactivated,config1.LicenseDetailsOfDestHost.DeactivationDate,out verifiedLicenseKey,out failureReason);
									config1.LicenseDetailsOfDestHost=verifiedLicenseKey;
								}
							}
						}
					}
					catch(Exception)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name,"Failed to get dest host license details.  For now we will NULL the key only.");
					}
				}
			}

			return config1;
		}

		/// <summary>
		/// Matches updated local locations against the job's source location by ID, ignoring case,
		/// so "loc-a" matches "LOC-A". Each match replaces RestoreFromLocation on the parameters
		/// and is collected. The collected list is then saved as sharing details; when the source
		/// location is null or nothing matches, an empty list is still passed and saved.
		/// </summary>
		public static void SetShareableBackupLocations(Contracts.Data.Jobs.Job job,Contracts.Interfaces.Config.IConfig config,IEnumerable<Contracts.Data.Config.LocalBackupLocation> updatedBackupLocations,ILogProvider logProvider)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			logProvider.Trace(methodName,"Updating local locations with shared details and saving them to config");
			List<Contracts.Data.Config.LocalBackupLocation> shareableBackupLocations = new List<Contracts.Data.Config.LocalBackupLocation>();
			var restoreParameters = (RestoreParameters)job.OperationParameters;

			foreach(var updatedLocation in updatedBackupLocations)
			{
				if(restoreParameters.RestoreFromLocation != null && restoreParameters.RestoreFromLocation.ID.Equals(updatedLocation.ID,StringComparison.OrdinalIgnoreCase))
				{
					restoreParameters.RestoreFromLocation=updatedLocation;
					shareableBackupLocations.Add(updatedLocation);
				}
			}

			using(Contracts.Interfaces.Config.IConfigContext configContext = config.DbContext)
			{
				using(var configUow = configContext.CreateUnitOfWork(false))
				{
					configUow.BackupLocations.SetSharingDetails(shareableBackupLocations);
					configUow.SaveChanges();
				}
			}
		}

		#endregion Methods
	}
}
