/*
 * Runs an offsite restore job for one virtual machine, with abstract steps that subclasses fill in
 * for their platform. DoWork drives it in order: check cancellation, create a temporary folder,
 * validate the job parameters and derive the key, ask AllowOperation for permission, then call
 * PreOffsiteRestoreOperations, PlatformSpecificCalls, RestoreFiles and
 * PostOffsiteRestoreOperations. PreOffsiteRestoreOperations starts the secondary restore operation
 * and passes this controller as its progress sink, so Report receives progress while it runs.
 * Nested finally blocks then clear the key, attach any error message, stop and dispose the restore
 * operation, and log the result. Earlier steps fill the protected fields, and later steps and
 * subclasses read them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.AosV7.Wcf;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using EncryptionKey = Lannoto.Common.Encryption.EncryptionKey;
using BackupLocation = Lannoto.Store.Contracts.Locations.BackupLocation;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using Telemetry = Lannoto.Common.DataTransfer.Tubes.Telemetry;


namespace Lannoto.Providers.Controllers.OffsiteControllers
{
	public abstract class LocalSecondaryRestoreController : BaseOperationController,
		IProgress<SecondaryRestoreProgress>
	{
		protected OffsiteRestorePreloadedConfig OffsiteRestorePreloadedConfig;
		protected string SessionId;
		protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
		protected OffsiteRestoreParameters OffsiteRestoreParameters;
		protected ServerBackupLocation ServerBackupLocation;
		protected VirtualMachine OriginalVirtualMachine;
		protected VirtualMachine RestoredVirtualMachine;
		protected EncryptionKey EncKeyBackupLocation;
		protected ControlConnectionDetails ConnectionDetails;
		protected BackupHistory BackupHistoryToRestore;
		protected RestoreData RestoreData;
		/// <summary>
		/// Fetched once in the constructor; PreOffsiteRestoreOperations uses it to create the
		/// secondary restore operation.
		/// </summary>
		protected readonly Inception inception;
		protected VirtualMachineIdentifier Entity;
		protected Guid RealmId;
		protected BackupLocation SblBackupLocation;
		/// <summary>
		/// Owns the restore operation. It is assigned in PreOffsiteRestoreOperations and disposed
		/// and set to null in PerformSpecificFinaliseRestoreOperations.
		/// </summary>
		private IComponentWrapper<ISecondaryRestoreOperation>
			SecondaryRestoreOperationWrapper;
		protected RestoreDescriptor RestoreDescriptor;
		/// <summary>
		/// Read from optionsManager on every access, not cached.
		/// </summary>
		protected IRestoreControllerOptions RestoreControllerOptions
		{
			get
			{
				return optionsManager.GetOption<IRestoreControllerOptions>();
			}
		}
		/// <summary>
		/// Null until PreOffsiteRestoreOperations creates the wrapper and again after finalisation,
		/// so code outside that window must allow for null.
		/// </summary>
		protected ISecondaryRestoreOperation SecondaryRestoreOperation
		{
			get
			{
				return SecondaryRestoreOperationWrapper?.Component;
			}
		}

		protected Telemetry Telemetry = new Telemetry();

		/// <summary>
		/// A single reused object that Report changes and passes to SetProgressObject, separate
		/// from the ProgressObject the main flow updates.
		/// </summary>
		private BaseProgressObject progressBuffer =
			new BaseProgressObject();

		protected LocalSecondaryRestoreController(Job job,
			IProviderFactory providerFactory, ILogProvider logProvider) : 
			base(job, providerFactory, logProvider)
		{
			inception = SblStoreHelper.GetInception();
		}

		/// <summary>
		/// Adds a warning-level message and sets WarningIcon, which DoWork's success path passes on
		/// as HasWarnings in the result.
		/// </summary>
		protected void AddCorruptionWarning()
		{
			AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now,
				new Exception("ALTERR_RESTORECORRUPTION_001"),
				Job.ID, ErrorMessageOperationType.OffsiteRestoreError,
				ErrorMessageSeverity.Warning));

			WarningIcon = true;
		}

		/// <summary>
		/// Must run before PreOffsiteRestoreOperations because it fills the parameters, key,
		/// entity, realm and SBL location that the later step reads. Its exceptions are not
		/// ControllerException, so DoWork reports them through the generic Failed branch.
		/// </summary>
		private void InitialiseParameters()
		{
			OffsiteRestoreParameters = (OffsiteRestoreParameters)Job.OperationParameters ??
				throw new NullReferenceException("OffsiteRestoreParameters");

			if (OffsiteRestoreParameters.RestoreFromLocation == null)
			{
				throw new NullReferenceException("RestoreFromLocation");
			}

			if (OffsiteRestoreParameters.RestoreToHost == null)
			{
				throw new NullReferenceException("RestoreToHost");
			}

			// A VersionTime whose Kind is Local or Unspecified is rejected, not converted, because
			// it is passed on unchanged as the version to restore.
			if (OffsiteRestoreParameters.VersionTime.Kind != DateTimeKind.Utc)
			{
				throw new InvalidOperationException($"{nameof(OffsiteRestoreParameters.VersionTime)} expected to be " +
					$"in UTC but was {OffsiteRestoreParameters.VersionTime.Kind}");
			}

			OffsiteRestorePreloadedConfig = (OffsiteRestorePreloadedConfig)Job.PreloadedConfig
				?? throw new NullReferenceException("OffsiteRestorePreloadedConfig");

			string sEncryptionKey;
			// The key comes either from the preloaded config or from the job parameters; only the
			// chosen source is checked below.
			if (OffsiteRestoreParameters.LoadDecryptionKeyFromConfig)
			{
				Tracer.Info("Setting password from OffsiteRestorePreloadedConfig", this);
				sEncryptionKey = OffsiteRestorePreloadedConfig.EncryptionKey;
			}
			else
			{
				Tracer.Info("Setting password from OffsiteRestoreParameters", this);
				sEncryptionKey = OffsiteRestoreParameters.DecryptionKey;
			}

			// Stops here on a null or empty key, before any key derivation.
			if (string.IsNullOrEmpty(sEncryptionKey))
			{
				throw new NullReferenceException("ALTERR_BASEOFFSITERESTORECONTROLLER_007");
			}

			// Builds an AES-256 key from the text key and a fixed pepper. DoWork's finally clears
			// it and sets it to null.
			EncKeyBackupLocation = EncryptionKey.Create(
				EncryptionAlgorithm.Aes256,
				sEncryptionKey,
				Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper,
				100000
			);

			Entity = Job.VirtualMachine;

			// The preparing stage allows neither abort nor pause and shows a marquee, because no
			// progress counts exist yet.
			ProgressObject = new BaseProgressObject
			{
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true,
				CurrentOperationCode = "OFFSITERESTORE",
				CurrentSubOperationCode = "PREPARING"
			};

			SetProgressObject(ProgressObject);
			RealmId = OffsiteRestoreParameters.RestoreAdditionalInformation.RealmId;
			SblBackupLocation = BackupLocationMapper.ToSblBackupLocation(OffsiteRestoreParameters.RestoreFromLocation);
		}
		
		/// <summary>
		/// Needs InitialiseParameters to have run and TemporaryFolderProvider to be set, since both
		/// the descriptors use its folder path. The retrospective is recorded on the job before the
		/// transfer starts.
		/// </summary>
		protected void PreOffsiteRestoreOperations()
		{
			OriginalVirtualMachine = new VirtualMachine
			{
				ID = Job.VirtualMachineDbId,
				VirtualMachineSystemId = Job.VirtualMachineSystemId
			};

			// Only the requested new name is known for the restored machine at this point.
			RestoredVirtualMachine = new VirtualMachine { VirtualMachineName = OffsiteRestoreParameters.NewRestoreVmName };

			Job.OperationRetrospective = new OffsiteRestoreRetrospective
			{
				OriginalHost = new Host
				{
					ID = Job.HostId,
					HostName = Job.HostName,
					HostLabel = Job.HostLabel,
					HostType = Job.HostType,
					ClusterId = Job.ClusterId
				},
				OriginalVirtualMachine = OriginalVirtualMachine,
				RestoreToHost = OffsiteRestoreParameters.RestoreToHost,
				RestoredAsVirtualMachine = RestoredVirtualMachine,
				RestoredFromLocation = OffsiteRestoreParameters.RestoreFromLocation
			};

			Tracer.Info("Job OperationRetrospective set", this);
			// Kept for subclasses; it carries the dedup form of the same key that the operation
			// descriptor receives.
			RestoreDescriptor = new RestoreDescriptor(
				OffsiteRestoreParameters.VersionTime,
				Job.CustomerId,
				Job.ClusterId,
				Job.VirtualMachineSystemId,
				TemporaryFolderProvider.FolderPath,
				EncKeyBackupLocation.ToDedup(),
				Logger
			);

			// Checksum verification is turned on only for sandbox restores; otherwise it is
			// disabled.
			var restoreParameters = new SecondaryRestoreOpDescriptor(
				jobId: JobId,
				serviceAuthToken: Job.StoreAuthToken,
				operationStartTimeUtc: Job.OperationTimeUtc,
				entity: Entity,
				versionToRestore: OffsiteRestoreParameters.VersionTime,
				restoreLocation: SblBackupLocation,
				encryptionKey: EncKeyBackupLocation,
				productProtocolVersion: ServiceVersions.Current.Vmb,
				tempFolder: TemporaryFolderProvider.FolderPath,
				realmId: RealmId,
				restoreToHost: OffsiteRestoreParameters.RestoreToHost.HostName,
				restoreAsName: RestoredVirtualMachine.VirtualMachineName,
				verificationChecksumMode: OffsiteRestoreParameters.SandboxRestore ? VerificationChecksumMode.TreatedChecksum : VerificationChecksumMode.Disabled);

			Tracer.Info("StartRestoreOperation", restoreParameters, this);
			var conn = new AosWcfConnection(ServiceVersions.CheckObsVersion);
			SecondaryRestoreOperationWrapper = inception.CreateSecondaryRestoreOperation(
				descriptor: restoreParameters,
				aosConnection: conn
			);

			// Passing this registers Report as the progress callback, and the base cancellation
			// token lets an abort stop the operation.
			SecondaryRestoreOperation.StartRestoreOperation(restoreParameters, this, cancellationTokenSource.Token);

			// BuildOperationResult later reads this file list to count and size the result.
			RestoreData = SecondaryRestoreOperation.GetRestoreData();

			Tracer.Info("Got restore data", RestoreData, this);
		}

		protected abstract void PlatformSpecificCalls();

		protected abstract void RestoreFiles();

		/// <summary>
		/// The base step switches progress to a completion marquee with abort disabled and resets
		/// FileTotal to 0.
		/// </summary>
		protected virtual void PostOffsiteRestoreOperations()
		{
			Tracer.Info($"Post offsite restore operations...", this);
			ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			SetProgressObject(ProgressObject);
		}

		/// <summary>
		/// Stops the active timer on every call, so the finally path can build a second, Failed
		/// result after a Success. The file count includes only updated files other than the config
		/// path. For example, three updated files, one of them the config path, give 2. A null
		/// RestoreData, as after an early failure, gives zeros.
		/// </summary>
		protected BaseOperationResult BuildOperationResult(BaseResult result,
			bool warningIcon = false)
		{
			Tracer.Info("Building offsite restore result: " + result.ToString(), this);
			StopActiveTime();
			DateTime timeEnded = DateTime.Now;

			BaseOperationResult operationResult = new BaseOperationResult()
			{
				TimeEnded = timeEnded,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)timeEnded.Subtract(Job.OperationTime).TotalSeconds
			};

			operationResult.FilesProcessedCount = RestoreData?.RestoreFileList?.Count(
				file => file.Updated && file.Key != FileAndFolderNames.ConfigPath) ?? 0;

			operationResult.OriginalSizeProcessed = RestoreData?.RestoreFileList?.Sum(
				file => file.OriginalSize) ?? 0;

			operationResult.TreatedSizeProcessed = RestoreData?.RestoreFileList?.Sum(
				file => file.OriginalSize) ?? 0;

			operationResult.HasWarnings = warningIcon;

			return operationResult;
		}

		protected override BaseOperationResult DoWork()
		{
			ErrorMessage errorMessage = null;
			BaseOperationResult result = null;

			try
			{
				Tracer.Info("Start DoWork", this);
				StartActiveTime();

				// A job cancelled before it starts throws at once. The catch reports it as Aborted
				// only when IsAbortPending() is true; otherwise it falls to the generic Failed
				// branch.
				if (Job.Cancelled)
				{
					ProgressObject = new BaseProgressObject()
					{
						AllowAbort = false,
						AllowPause = false,
						ShowMarquee = true,
						CurrentOperationCode = "OFFSITERESTORE",
						CurrentSubOperationCode = "CANCELLING"
					};

					throw new OperationCanceledException();
				}

				// Created first because InitialiseParameters does not create it, and
				// PreOffsiteRestoreOperations reads its folder path.
				TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);

				InitialiseParameters();

				// When permission is refused, the out errorMessage is attached in the finally
				// block and the result is Failed; no restore operation is created.
				if (AllowOperation(OffsiteRestoreParameters.RestoreToHost, virtualMachine: null,
					vmEntity: Entity, primaryBackupLocation: ServerBackupLocation, secondaryBackupLocation: null,
					storeQueryOperation: null, mainErrorMessage: out errorMessage))
				{
					PreOffsiteRestoreOperations();

					PlatformSpecificCalls();

					RestoreFiles();

					// Every warning is traced, but only the first becomes a job error message.
					if (SecondaryRestoreOperation.OperationState?.Warnings?.Any() == true)
					{
						Tracer.Warn("Operation finished with warnings",
							SecondaryRestoreOperation?.OperationState.Warnings, this);
						var firstError = SecondaryRestoreOperation.OperationState.Warnings.First();
						AddErrorMessage(ErrorMessageHandler.BuildFromException(
							DateTime.Now, new LannotoError(firstError),
							Job.ID,
							ErrorMessageOperationType.OffsiteRestoreError,
							ErrorMessageSeverity.Warning));

						WarningIcon = true;
					}

					PostOffsiteRestoreOperations();

					Tracer.Info("VM has been successfully restored", this);
					result = BuildOperationResult(BaseResult.Success, WarningIcon);
				}
				else
				{
					result = BuildOperationResult(BaseResult.Failed);
				}
			}
			catch (Exception exception)
			{
				var unwrappedException = WrappedException.Unwrap(exception);

				Tracer.Error("MAIN EXCEPTION IN CONTROLLER", unwrappedException, this);

				var controllerException = unwrappedException as
					Contracts.Data.Controllers.ControllerException;

				// A ControllerException supplies its own error message and result, which are used
				// instead of a generic failure.
				if (controllerException != null)
				{
					errorMessage = controllerException.ErrorMessage;
					errorMessage.AddTopLevelItem("ALTERR_BASEOFFSITERESTORECONTROLLER_017", default(ErrorMessageOperationType));
					result = BuildOperationResult((BaseResult)controllerException.BaseResult);
				}
				else if (unwrappedException is OperationCanceledException
					&& IsAbortPending())
				{
					errorMessage = ErrorMessageHandler.BuildFromException(
						DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_018"),
						Job.ID, ErrorMessageOperationType.OffsiteRestoreError,
						ErrorMessageSeverity.Warning, true);

					result = BuildOperationResult(
						BaseResult.Aborted,
						true);
				}
				else
				{
					errorMessage = ErrorMessageHandler.BuildFromException(
						DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_019",
						unwrappedException), Job.ID, ErrorMessageOperationType.OffsiteRestoreError,
						ErrorMessageSeverity.Error);

					result = BuildOperationResult(BaseResult.Failed);
				}
			}
			finally
			{
				try
				{
					// The key is cleared and set to null whatever the outcome.
					if (EncKeyBackupLocation != null)
					{
						EncKeyBackupLocation.Clear();
						EncKeyBackupLocation = null;
					}
					// Host and VM identity are stamped onto the message, with null fields replaced
					// by empty strings.
					if (errorMessage != null)
					{
						errorMessage.HostGuid = Job.HostId ?? "";
						errorMessage.HostName = Job.HostName ?? "";
						errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
						errorMessage.VmName = Job.VmName ?? "";

						Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
							"MAIN EXCEPTION: Adding main error message object:", null);
						AddErrorMessage(errorMessage);
					}
					ProgressObject.CurrentSubOperationCode = "COMPLETED";
					SetProgressObject(ProgressObject);
				}
				catch (Exception ex)
				{
					Tracer.Error((result?.JobResult == BaseResult.Success ?
						"MAIN EXCEPTION: Adding error message encountered in finally block:"
						: "ADDITIONAL EXCEPTION: Adding error message encountered in " +
						 "finally block:"), ex, this);
					var additionalErrorMessage = ErrorMessageHandler.BuildFromException(
						DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_020",
						ex), Job.ID, ErrorMessageOperationType.OffsiteRestoreError,
						ErrorMessageSeverity.Error);

					AddErrorMessage(additionalErrorMessage);

					if (result?.JobResult == BaseResult.Success)
					{
						result = BuildOperationResult(BaseResult.Failed);
					}
				}
				finally
				{
					// Always runs, so the restore operation is stopped and disposed even when
					// DoWork fails.
					PerformSpecificFinaliseRestoreOperations(result);

					// The temporary folder is disposed only when the result is Success; otherwise
					// it is left undisposed here.
					if (TemporaryFolderProvider != null && result?.JobResult == BaseResult.Success)
					{
						TemporaryFolderProvider.Dispose();
					}

					Logger.EndRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(),
							System.Reflection.MethodBase.GetCurrentMethod().Name),
						"Offsite Restore Controller. " +
							"Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

					if (result != null)
					{
						Tracer.Info("CONTROLLER RESULT = " + result.JobResult.ToString(), this);
					}
				}
			}

			Tracer.Info("Exiting DoWork", this);
			return result;
		}

		/// <summary>
		/// Maps the final result to a ground-layer status and uses Fail when no result was built.
		/// Both calls tolerate an operation that was never created.
		/// </summary>
		private void PerformSpecificFinaliseRestoreOperations(
			Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult result)
		{
			SecondaryRestoreOperation?.StopRestoreOperation(result == null ?
					GroundLayerOperationStatus.Fail :
					OperationResultMapper.ToGroundLayerOperationStatus(result));
			SecondaryRestoreOperationWrapper?.Dispose();
			SecondaryRestoreOperationWrapper = null;
		}

		/// <summary>
		/// Ignores any state other than Processing. Progress with Current 40 and Total 100 shows
		/// TRANSFERRINGDATA without a marquee. Current 100 of 100 shows COMPLETING with a marquee,
		/// and Total 0 shows PREPARING. Exceptions are only traced, so a progress display failure
		/// does not reach the restore operation.
		/// </summary>
		public void Report(SecondaryRestoreProgress args)
		{
			if (args.OperationState !=
				RestoreProgressState.Processing)
			{
				Tracer.Warn("Invalid progress", args, this);
				return;
			}

			try
			{
				progressBuffer.AllowAbort = args.IsAbortAllowed();

				progressBuffer.Current = args.Current;
				progressBuffer.Total = args.Total;
				if (args.Total > 0)
				{
					if (args.Current < args.Total)
					{
						progressBuffer.CurrentSubOperationCode = "TRANSFERRINGDATA";
						progressBuffer.ShowMarquee = false;
					}
					else
					{
						progressBuffer.CurrentSubOperationCode = "COMPLETING";
						progressBuffer.ShowMarquee = true;
					}
				}
				else
				{
					progressBuffer.CurrentSubOperationCode = "PREPARING";
					progressBuffer.ShowMarquee = true;
				}
				SetProgressObject(progressBuffer);
			}
			catch (Exception ex)
			{
				Tracer.Warn("Failed to set progress", new Dictionary<string, object>
				{
					{ "Progress", args },
					{ "Exception", ex }
				}, this);
			}
		}

		/// <summary>
		/// Matches the target whose SourcePath equals the file name, ignoring case, and uses the
		/// first match. First throws InvalidOperationException when no target matches.
		/// </summary>
		protected ILease<Stream> OpenDestinationStream(SourceFile sourceFile,
			List<ITargetDescriptor> targetDescriptors)
		{
			Tracer.Info("Creating destination stream for", sourceFile, this);
			return targetDescriptors.Where(x => StringComparer.OrdinalIgnoreCase.
				Equals(x.SourcePath, sourceFile.Filename))
				.First().OpenRestoreStream();
		}
	}
}
