/*
 * Drives the source side of virtual machine replication: it checks licence and change tracking,
 * creates one data transmitter per session, registers each version's files with the target, and
 * forwards file starts, blocks, mapping files and file ends to that transmitter. When the target's
 * last replicated version differs from the last local backup, RecoveryPreHandleCbtLogic compares
 * two mapping databases and stores per-file change ranges that IsRecoveryNewFile and
 * RecoveryFileCbt hand back later. For a first version, a remote seed import job may run between
 * closing and restarting the session. Most public members skip work when performReplicationActions
 * is false or ErrorOccured is true, and report failures through SetError instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Replication.Statistics;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Ground.Providers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Resp = Lannoto.Obs.SharedContracts.Service.Data.Responses;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using SourceDescriptor = Lannoto.Store.Contracts.SourceDescriptor;
using EncryptionKey = Lannoto.Common.Encryption.EncryptionKey;
using EncryptionAlgorithm = Lannoto.Common.Encryption.EncryptionAlgorithm;

namespace Lannoto.Providers.Replication.Providers.Source
{
	/// <summary>
	/// Source-side replication manager that always opens its session in ReplicationOpenMode.Add,
	/// passed to the base constructor. It owns the data transmitter between session start and
	/// session end, plus the per-version path mappings and the recovery details built for the
	/// current backup.
	/// </summary>
	public class VmReplicationSourceManager : VmReplicationSourceManagerBase, IVmReplicationSourceManager
	{
		/// <summary>
		/// The licence, transmitter factory, temporary folder provider and both delegates are
		/// required and throw ArgumentNullException when null. The secondary pools and the
		/// replication pool id may be null, because GetSecondaryBackupLocation treats a null or
		/// empty pool list, or a pool id that matches nothing, as "no seed source".
		/// </summary>
		public VmReplicationSourceManager(HostBase hostMachine, VirtualMachineBase virtualMachine,
			List<BackupLocationPool> secondaryRepositoryPools, string replicationRepositoryPoolId,
			ServerBackupLocation serverBackupLocation, Vmb.SharedContracts.Data.Licensing.LicenseDetails licenseDetails,
			DateTime operationTimeStarted, CancellationToken cancellationToken,
			Action<Exception> SetExternalError, IReplicationDataTransmitterFactory replicationDataTransmitterFactory,
			IProxy clientProxy,
			IReplicationControllerOptions replicationControllerOptions,
			IPersistentTemporaryFolderProvider persistentTemporaryFolderProvider,
			Func<DateTime, string> GetMappingDelegate, Action<string, string> DecompressFileDelegate,
		    ILogProvider logger)
			: base(hostMachine, virtualMachine, serverBackupLocation, operationTimeStarted, cancellationToken,
				SetExternalError, ReplicationOpenMode.Add, clientProxy, replicationControllerOptions, logger)
		{
			this.secondaryRepositoryPools = secondaryRepositoryPools;
			this.replicationRepositoryPoolId = replicationRepositoryPoolId;
			this.licenseDetails = licenseDetails ?? throw new ArgumentNullException("licenseDetails");
			this.replicationDataTransmitterFactory = replicationDataTransmitterFactory ?? throw new ArgumentNullException("replicationDataTransmitterFactory");
			this.persistentTemporaryFolderProvider = persistentTemporaryFolderProvider ?? throw new ArgumentNullException("persistentTemporaryFolderProvider");
			getMappingDelegate = GetMappingDelegate ?? throw new ArgumentNullException("GetMappingDelegate");
			decompressFileDelegate = DecompressFileDelegate ?? throw new ArgumentNullException("DecompressFileDelegate");
		}



		/// <summary>
		/// Runs before a session is opened and stops it with an exception, so a VM that fails
		/// either check never reaches the replication target.
		/// </summary>
		protected override void PerformPreStartSessionChecks()
		{
			// Replication is allowed for the Standard and Business3 editions or when either Spla
			// flag is set; every other licence logs its edition and flags, then fails with error
			// 028.
			if (!(licenseDetails.Edition == Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.Standard ||
				licenseDetails.Spla || licenseDetails.Spla2 ||
				licenseDetails.Edition == Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.Business3))
			{
				var currentMethod = MethodBase.GetCurrentMethod();

				logger.Trace(this, currentMethod, $"LicenseEdition: {licenseDetails.Edition}");
				logger.Trace(this, currentMethod, $"Spla: {licenseDetails.Spla}");
				logger.Trace(this, currentMethod, $"Spla2: {licenseDetails.Spla2}");

				throw new Exception("ALTERR_VMREPLICATIONSOURCEMANAGER_028");
			}

			// Incremental replication needs change block tracking data for each disk, so a VM with
			// CBT disabled is rejected with error 030 before any session exists.
			if (!this.virtualMachine.BackupSettings.CbtEnabled)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot replicate as CBT is disabled for the VM");
				throw new Exception("ALTERR_VMREPLICATIONSOURCEMANAGER_030");
			}
		}

		/// <summary>
		/// The base call runs first because the transmitter is built from values read afterwards:
		/// the session ids from startReplicationResponse, the control connection's address and
		/// credentials, and the replication location's data port.
		/// </summary>
		protected override void StartReplicationSession(ReplicationOpenMode openMode)
		{
			base.StartReplicationSession(openMode);

			// A transmitter surviving from an earlier start is reused. ReplicationSessionEnded
			// releases it and sets the field to null, so the next start after a session end builds
			// a fresh one.
			if (replicationDataTransmitter == null)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), $"Starting replication data transmitter: {startReplicationResponse.ReplicationSessionId}");

				this.replicationDataTransmitter =
					this.replicationDataTransmitterFactory.CreateReplicationDataTransmitter(this.sessionId, this.startReplicationResponse.ReplicationSessionId,
						this.replicationControllerOptions, this.controlConnectionDetails.ServerAddress,
						this.controlConnectionDetails.UserName, this.controlConnectionDetails.Password,
						this.replicationServerBackupLocation.ReplicationDataPort.Value, this.cancellationToken, logger);

				logger.Trace(this, MethodBase.GetCurrentMethod(), $"Replication data transmitter started: {startReplicationResponse.ReplicationSessionId}");
			}
			else
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), $"Replication data transmitter already started: {startReplicationResponse.ReplicationSessionId}");
			}

		}

		/// <summary>
		/// Decides whether the target has fallen out of step with the local backups and needs a
		/// recovery pass before this version. It returns false when replication is inactive, the
		/// session failed or the target has no version yet, and true when the local history is
		/// missing or differs from the target's.
		/// </summary>
		public bool CheckRecoveryRequired(DateTime? lastSuccessfulBackupVersion)
		{

			// Both timestamps are compared as exact values further down, so a local or unspecified
			// time would make equal instants look different; any kind other than Utc is refused up
			// front.
			if (lastSuccessfulBackupVersion != null)
			{
				if (lastSuccessfulBackupVersion.Value.Kind != DateTimeKind.Utc)
				{
					throw new ArgumentException("lastSuccessfulBackupVersion kind is not utc");
				}
			}

			// startReplicationResponse is only meaningful after a session start, so calling this
			// first is a usage error and throws instead of quietly returning false.
			if (!startSessionCalled)
			{
				throw new InvalidOperationException("Start session needs to be called");
			}

			if (!performReplicationActions || ErrorOccured)
			{
				return false;
			}

			if (startReplicationResponse == null || !startReplicationResponse.Success)
			{
				return false;
			}

			// A first version on the target has nothing to recover; it is handled by a milestone
			// and possibly the seed import instead.
			if (startReplicationResponse.IsFirstVersion)
			{ return false; }


			// The target already holds versions but the source has no successful backup, so the
			// two histories cannot line up and recovery is reported as required.
			if (!lastSuccessfulBackupVersion.HasValue)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "First Backup: Replication Recovery Required");
				return true;
			}

			// Any mismatch between the target's last replicated version and the local last backup
			// means the target missed versions. For example, if the target's last version is one
			// day older than the local one, the older replica must be brought forward with
			// recovered change ranges, so this returns true.
			if (startReplicationResponse.LastSuccessful != lastSuccessfulBackupVersion)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Replication Recovery Required");
				logger.Trace(this, MethodBase.GetCurrentMethod(), $"LastSuccesfullReplication Version: {startReplicationResponse.LastSuccessful}");
				logger.Trace(this, MethodBase.GetCurrentMethod(), $"LastSuccesfullBackup Version:      {lastSuccessfulBackupVersion}");
				// Recovery can only move the target forward. If the target's version is newer than
				// the local backup, the local history lacks the state the target holds, and error
				// 026 is thrown to the caller.
				if(startReplicationResponse.LastSuccessful > lastSuccessfulBackupVersion.GetValueOrDefault())
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot recover if replication version is more recent than primary backup version");
					throw new Exception("ALTERR_VMREPLICATIONSOURCEMANAGER_026");
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// A milestone is required for the first version on the target and whenever
		/// CheckRecoveryRequired reports a gap; GetLatestSuccessfulBackupMappingFile refuses
		/// recovery unless the backup is a milestone, so the two decisions must agree.
		/// </summary>
		public bool ReplicationRequiresMilestone(DateTime? lastSuccessfulBackupVersion)
		{
			if (!startSessionCalled)
			{
				throw new InvalidOperationException("Start session needs to be called");
			}

			if (!performReplicationActions || ErrorOccured)
			{
				return false;
			}

			if (startReplicationResponse == null || !startReplicationResponse.Success)
			{
				return false;
			}

			if (startReplicationResponse.IsFirstVersion)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "IsFirstVersion requires milestone");
				return true;
			}

			// This call repeats the session checks above and can throw error 026 when the target's
			// version is newer than the local one.
			if (CheckRecoveryRequired(lastSuccessfulBackupVersion))
			{
				return true;
			}

			return false;
		}
		
		/// <summary>
		/// Entry point for the seed import on a first version. A pending rollback on the target is
		/// run first; a failure there is recorded as error 024 and not rethrown.
		/// </summary>
		public void FirstVersionSeedImport(Job job, RealmSelector sourceRealmSelector, BlockSizeParameters blockSizes, string sourceEncryptionKey, BaseProgressObject ProgressObject, Action<BaseProgressObject> SetProgress)
		{
			try
			{
				if (!performReplicationActions || ErrorOccured)
				{
					Tracer.Warn($"Skipping FirstVersionSeedImport: {performReplicationActions} ErrorOccured: {ErrorOccured}", this);
					return;
				}

				// Any rollback the target asks for must finish before a new import or version is
				// written on top of the target's state.
				PerformRollBack();
			}
			catch (Exception ex)
			{
				Tracer.Error("Replication failed!", ex, this);
				SetError(ex, new Exception("ALTERR_VMREPLICATIONSOURCEMANAGER_024"));
			}

			// This call sits outside the try block so it always runs; HandleFirstSeedImport
			// repeats the guard itself, so an error recorded by the rollback above still makes it
			// skip the import.
			HandleFirstSeedImport(job, sourceRealmSelector, blockSizes, sourceEncryptionKey, ProgressObject, SetProgress);
		}

		/// <summary>
		/// Registers a new version with the target: runs any pending rollback, validates the source
		/// files, builds one replication file descriptor per file, sends them in a single
		/// AddVersion control call, and gives the transmitter the path mappings the target returns.
		/// Failures become error 003 through SetError.
		/// </summary>
		public void AddVersion(bool applicationConsistent, bool milestone, DateTime backupVersion, IList<SourceDescriptor> sourceDescriptors,
			IList<BackupFile> backupFiles, string guestOsRestoreExtraInfo, HostOperatingSystemType sourceOperatingSystemType, string configurationVersion, string vmConfiguration)
		{
			try
			{
				if (!performReplicationActions || ErrorOccured)
				{
					Tracer.Warn($"Skipping PerformReplicationActions: {performReplicationActions} ErrorOccured: {ErrorOccured}", this);
					return;
				}

				PerformRollBack();

				// Cast throws InvalidCastException when any descriptor is not an
				// ExtendedStoreSourceDescriptor; that exception lands in the catch below and is
				// recorded as error 003.
				var backupSourceDescriptors = sourceDescriptors.Cast<ExtendedStoreSourceDescriptor>().ToList();

				CheckSourceDescriptors(backupSourceDescriptors, backupFiles);

				// Building the descriptors also fills ReplicationFileMappings, which
				// StartFileReplication reads later to turn each original file path into the path
				// sent to the transmitter.
				ReplicationFileDescriptor[] replicationFiles = GetReplicationFileDescriptors(backupSourceDescriptors, backupFiles, sourceOperatingSystemType);

				AddReplicationVersionDetails addReplicationDetails = new AddReplicationVersionDetails
				{
					FileDescriptors = replicationFiles,
					IsApplicationConsistent = applicationConsistent,
					IsMilestone = milestone,
					VersionTimeStamp = backupVersion,
					GuestOsRestoreExtraInfo = guestOsRestoreExtraInfo,
					ConfigurationVersion = configurationVersion,
					VmConfiguration = vmConfiguration
				};

				Tracer.Info("Adding new replication version", this);

				// The call goes through the base class's retry helper, and ThrowIfError on the
				// response turns a failure reported by the target into an exception that the catch
				// below records.
				ReplicationAddVersionResponse resp = this.SendControlCallWithRetries<ReplicationAddVersionResponse>(
					proxy => proxy.AddVersion(
						this.controlConnectionDetails,
						this.sessionId,
						this.startReplicationResponse.ReplicationSessionId,
						addReplicationDetails), false);

				resp.ThrowIfError();

				// The transmitter needs the target's path mappings before any StartFile call, so
				// this must complete before the per-file transfers begin.
				this.replicationDataTransmitter.SetMappings(resp.ReplicationPathMappings);
			}
			catch (Exception ex)
			{
				Tracer.Error("Replication failed!", ex, this);
				SetError(ex, new Exception("ALTERR_VMREPLICATIONSOURCEMANAGER_003"));
			}
		}

		/// <summary>
		/// Runs a rollback only when the session start response asked for one, and waits for the
		/// target through PerformAsyncCall until a poll reports that no rollback is in progress. A
		/// failure is recorded as error 004 and not rethrown.
		/// </summary>
		private void PerformRollBack()
		{
			try
			{
				if (startReplicationResponse.NeedsRollback)
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Replication target indicates rollback is required");

					// The wait limit depends on the host OS: hosts at WindowsServer2016 or later
					// use RollbackTimeout, and older hosts use the separate RollbackTimeout2012
					// option.
					var timeout = this.hostMachine.HostOperatingSystemType >= HostOperatingSystemType.WindowsServer2016 ? this.replicationControllerOptions.RollbackTimeout : this.replicationControllerOptions.RollbackTimeout2012;

					// PerformRollbackDowork is passed as the call to repeat, and the lambda marks
					// the point where a response shows the rollback has stopped.
					this.PerformAsyncCall(this.PerformRollbackDowork, (resp) => !resp.RollbackInProgress, "Rollback", timeout);
				}
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to perform rollback", ex);
				SetError(ex, new Exception("ALTERR_VMREPLICATIONSOURCEMANAGER_004"));
			}
		}

		/// <summary>
		/// Sends one rollback request for the current session pair, passing through the abort flag
		/// that PerformAsyncCall supplies.
		/// </summary>
		private ReplicationPerformRollbackResponse PerformRollbackDowork(IReplicationControlProxy proxy, bool abort)
		{
			return proxy.ReplicationRollback(this.controlConnectionDetails, this.sessionId, this.startReplicationResponse.ReplicationSessionId, abort);
		}

	    /// <summary>
	    /// Runs the seed import only for a first version. It swaps the progress display to an
	    /// import view, closes the replication session, runs the remote import job, then restores
	    /// the original progress and starts the session again. Import failures are logged as
	    /// warnings only, so the caller falls back to a normal first replication.
	    /// </summary>
	    private void HandleFirstSeedImport(Job job, RealmSelector sourceRealmSelector, BlockSizeParameters blockSizes, string sourceEncryptionKey, BaseProgressObject ProgressObject, Action<BaseProgressObject> SetProgress)
		{
	        if (!performReplicationActions || ErrorOccured)
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping PerformReplicationActions: {performReplicationActions} ErrorOccured: {ErrorOccured}");
                return;
	        }

			// Only a first version on the target can be seeded; later versions return here without
			// touching progress or the session.
			if (!startReplicationResponse.IsFirstVersion) return;
			// The caller's progress object is cloned twice: one copy is kept unchanged to restore
			// at the end, and the other becomes ImportProgressObject, which the polling loop
			// updates in place.
			var originalProgressObject = ProgressObject.Clone();
			ImportProgressObject = originalProgressObject.Clone();
			ImportProgressObject.CurrentSubOperationCode = "MIGRATINGCHECK";
			ImportProgressObject.ShowMarquee = true;
			ImportProgressObject.AllowAbort = true;
			ImportProgressObject.Current = 0;
			ImportProgressObject.Total = 0;
			SetProgress.Invoke(ImportProgressObject);
			try
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "First Version trying seed import");

				ServerBackupLocation secondaryBackupLocation = GetSecondaryBackupLocation();
			    // This return exits the whole method inside the try, so the restore of the
			    // original progress and the StartSession call below do not run; the session was
			    // not closed on this path either, so it stays open.
			    if (secondaryBackupLocation == null)
			    {
			        logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping seed as no SUITABLE secondary server location is available");
			        return;
			    }

			    // The replication session is ended with an Aborted result before the import job
			    // starts, and StartSession below opens a new one afterwards.
			    CloseReplicationSessionForSeed();
				PerformReplicationSeedImportJob(job, sourceRealmSelector, blockSizes, sourceEncryptionKey,
					secondaryBackupLocation, SetProgress);
			}
			catch (Exception ex)
			{
				// Exceptions from closing the session or running the import are only logged here,
				// so control always reaches the progress restore and the session restart below.
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to perform replication seed import from offsite backup", ex);
			}

		    // Restores the progress view the caller had before the import, then reopens the
		    // replication session for the normal version transfer.
		    SetProgress.Invoke(originalProgressObject);
	        StartSession();
		}

        /// <summary>
        /// Picks the seed source: the secondary pool whose ID matches the replication pool id,
        /// compared ignoring case, which must hold exactly one location; that location must be a
        /// ServerBackupLocation whose address equals the replication location's address. Any failed
        /// check returns null, which means no seed import.
        /// </summary>
        private ServerBackupLocation GetSecondaryBackupLocation()
	    {
	        if (secondaryRepositoryPools == null || !secondaryRepositoryPools.Any() || !secondaryRepositoryPools.SelectMany(x=>x.BackupLocations).Any())
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), "No secondary backup location available");
	            return null;
	        }

	        // FirstOrDefault takes the first match, so if two pools share an ID differing only in
	        // case, the earlier one in the list is used.
	        BackupLocationPool repositoryPoolToUse =
	            secondaryRepositoryPools.FirstOrDefault(
	                x => x.ID.Equals(this.replicationRepositoryPoolId, StringComparison.OrdinalIgnoreCase));

	        if (repositoryPoolToUse == null)
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), "The replication pool is not one of the secondary backup pools for vm " + this.virtualMachine.ID);
	            return null;
	        }

	        // A pool with zero locations or with several is skipped, because the import job is
	        // built for one specific secondary location.
	        if (repositoryPoolToUse.BackupLocations.Count != 1)
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), $"The number of locations ({repositoryPoolToUse.BackupLocations.Count}) of the reposistory under consideration is not equal to 1.");
	            return null;
	        }

	        // The as cast yields null for location types other than ServerBackupLocation, which is
	        // handled just below instead of throwing.
	        ServerBackupLocation secondaryBackupLocation = repositoryPoolToUse.BackupLocations.First() as ServerBackupLocation;
	        if (secondaryBackupLocation == null)
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), "Secondary backup location is not server type");
	            return null;
	        }

	        logger.Trace(this, MethodBase.GetCurrentMethod(), "Secondary backup location address: " + secondaryBackupLocation.ServerAddress);
	        logger.Trace(this, MethodBase.GetCurrentMethod(), "Secondary backup location user: " + secondaryBackupLocation.Credential.Username);

	        // The seed only runs when the secondary copy is on the same server address as the
	        // replication target, compared ignoring case.
	        if (!secondaryBackupLocation.ServerAddress.Equals(this.replicationServerBackupLocation.ServerAddress, StringComparison.OrdinalIgnoreCase))
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), "Secondary backup location is not the same as the replication location");
	            return null;
	        }

	        return secondaryBackupLocation;
	    }

	    /// <summary>
	    /// Ends the current replication session with an Aborted result and a warning message built
	    /// from the IMPORT_ABORT_001 code, so the import job can run before a new session opens.
	    /// </summary>
	    private void CloseReplicationSessionForSeed()
	    {
	        try
	        {
	            var errMsg = ErrorMessageHandler.BuildFromException(DateTime.Now,
	                new Exception("ALTERR_VMREPLICATIONSOURCEMANAGER_IMPORT_ABORT_001"), "",
	                ErrorMessageOperationType.Default, ErrorMessageSeverity.Warning, false);
	            // The final false argument is passed through to WaitForReplicationSessionToEnd
	            // unchanged. Cancellation from this wait is swallowed silently, and any other
	            // exception is only logged, so seed import continues either way.
	            this.WaitForReplicationSessionToEnd(Vmb.SharedContracts.Data.Controllers.BaseResult.Aborted, errMsg, false);
	        }
	        catch (OperationCanceledException)
	        {
	        }
	        catch (Exception de)
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), "Session did close cleanly before seed import " + de.Message);
	        }
        }

	    /// <summary>
	    /// Starts the remote import job, runs a keep-alive timer while it runs, and waits for it to
	    /// finish. The timer is always disposed, and the remote job is ended only if StartJob
	    /// succeeded, so a job that never started is not ended.
	    /// </summary>
	    private void PerformReplicationSeedImportJob(Job job, RealmSelector sourceRealmSelector, BlockSizeParameters blockSizes, string sourceEncryptionKey, ServerBackupLocation secondaryBackupLocation, Action<BaseProgressObject> SetProgress)
	    {
	        logger.Trace(this, MethodBase.GetCurrentMethod(), "Initialising Remote Job on Secondary location");

            JobDetails replicationSeedJobDetails = GetReplicationSeedJobDetails(job, sourceRealmSelector, blockSizes, sourceEncryptionKey, secondaryBackupLocation);

	        var jobStarted = false;

	        try
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting job...");
	            // The final true argument is passed through to StartJob unchanged. ThrowIfError
	            // turns a failure reported by the server into an exception before jobStarted is
	            // set, so a refused start needs no abort or EndJob.
	            clientProxy.JobsProxy.StartJob(controlConnectionDetails, replicationSeedJobDetails, sessionId, true)
	                .ThrowIfError();
		            
	            logger.Trace(this, MethodBase.GetCurrentMethod(), "Replication import job started");
	                
	            // From this point the remote job exists, so any later exception sends an abort and
	            // the finally block ends the job.
	            jobStarted = true;

                // Uses Rx Observable.Timer: the first keep-alive fires five minutes after the
                // start, then every SeedImportKeepAliveSourceInterval. Each tick calls
                // SeedImportKeepAliveDoWork with the tick count.
                seedImportSessionKeepAliveTimer = Observable
					.Timer(TimeSpan.FromMinutes(5), this.replicationControllerOptions.SeedImportKeepAliveSourceInterval)
					.Subscribe(SeedImportKeepAliveDoWork);

				// WaitForSeedImportJobToFinish catches and logs its own exceptions, so an abort is
				// sent only for an exception raised outside it after jobStarted is set, such as
				// one from creating the timer.
				WaitForSeedImportJobToFinish(SetProgress);
			}
	        catch (Exception)
	        {
	            if (jobStarted)
	            {
	                SendAbortWhenReplicationJobFailed();
	            }
	        }
            finally
            {
	            // Disposing the subscription stops further keep-alive ticks before the job is
	            // ended; the field is cleared so a later import starts with no timer.
	            seedImportSessionKeepAliveTimer?.Dispose();
	            seedImportSessionKeepAliveTimer = null;
	            if (jobStarted)
	            {
	                EndRemoteJob();
	            }
            }
        }

	    /// <summary>
	    /// Asks the remote side to abort the import by sending a progress request whose abort flag
	    /// is set. It allows up to five attempts 20 seconds apart and logs any error message that
	    /// comes back; its own failures are only logged as warnings.
	    /// </summary>
	    private void SendAbortWhenReplicationJobFailed()
	    {
	        try
	        {
	            logger.Trace(this, MethodBase.GetCurrentMethod(), "Send abort for failed seed import job");

	            var js = new JsonSerializer();
	            var seedImportProgressRequest = new RemoteSecondaryReplicationSeedImportProgressRequest
	            {
	                abort = true
	            };
	            var seedImportProgressPayload = js.Serialize(seedImportProgressRequest, false);
	            // The abort travels inside the same GetReplicationSeedProgress instruction that
	            // the polling loop uses; only the abort flag in the JSON payload differs.
	            var seedInstr = new Instruction(InstructionType.GetReplicationSeedProgress, seedImportProgressPayload);

	            // With five attempts and a 20000 millisecond delay, a send that keeps failing
	            // takes up to four waits of 20 seconds, 80 seconds in all, before giving up.
	            string resultResponse = SendProcessInstructionWithRetries(
	                () => clientProxy.JobsProxy.SendInstruction(controlConnectionDetails, seedInstr, sessionId,
	                    false), 5, 20 * 1000);
	            var seedImportProgressReturn =
	                js.Deserialize<RemoteSecondaryReplicationSeedImportProgressReturn>(resultResponse);
	            if (seedImportProgressReturn.ErrorMessage != null)
	            {
	                logger.Trace(this, MethodBase.GetCurrentMethod(), "Send abort from OBS returned: ", seedImportProgressReturn.ErrorMessage);
	            }
	        }
	        catch (Exception ex)
	        {
	            logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to send abort for seed import job", ex);
	        }
        }

        /// <summary>
        /// Builds the job sent to the secondary server: a clone of the current job's type switched
        /// to ReplicationImport with no sub-operation, the same job identity and host fields, and
        /// import parameters naming both locations' users, the realm selector, the key check value
        /// and the dedup setting.
        /// </summary>
        private JobDetails GetReplicationSeedJobDetails(Job job, RealmSelector sourceRealmSelector, BlockSizeParameters blockSizes, string sourceEncryptionKey, ServerBackupLocation secondaryBackupLocation)
	    {
	        // The job type is cloned so that changing its operation types does not alter the
	        // caller's job.
	        JobType seedImportJobType = job.JobType.Clone();
	        seedImportJobType.OperationType = JobOperationType.ReplicationImport;
	        seedImportJobType.SubOperationType = JobSubOperationType.None;

	        // An empty or null source key throws here; the exception rises through
	        // PerformReplicationSeedImportJob and is logged as a warning by HandleFirstSeedImport,
	        // so the seed is skipped.
	        if (string.IsNullOrEmpty(sourceEncryptionKey))
	        {
	            throw new InvalidOperationException(
	                "VM has encryption enabled but no password was supplied");
	        }

	        // The key is derived for Aes256, the dedup pepper and 100000 iterations. Its key
	        // check value lets the target pick the matching realm without the key itself.
	        EncryptionKey ek = EncryptionKey.Create(EncryptionAlgorithm.Aes256, sourceEncryptionKey,
	            Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
	        // The partial realm selector combines the derived key's algorithm id and key check
	        // value with the source realm's encoded partition, so the target can find the matching
	        // realm.
	        var realmSelector = new Lannoto.Store.Contracts.RealmSelector()
	        {
	            EncryptionAlgo = ek.AlgorithmId,
	            KeyCheckValue = ek.GenerateKeyCheckValue(),
	            EncodedPartition = sourceRealmSelector.EncodedPartition
	        };

	        // Id, VmName and the host fields come from the current job, while VirtualMachineDbId
	        // and ReplicationHostId come from this manager's virtual machine and its backup
	        // settings.
	        var replicationSeedJobDetails = new JobDetails
	        {
	            Id = job.ID,
	            JobType = seedImportJobType,
	            VmName = job.VmName,
	            VirtualMachineDbId = this.virtualMachine.ID,
	            Entity = job.Entity,
	            HostId = job.HostId,
	            HostType = job.HostType,
	            HostName = job.HostName,
	            HostLabel = job.HostLabel,
	            SecondaryTargetParameters = new SecondaryTargetReplicationImportParameters
	            {
	                OffisteSourceBackupLocationUser = secondaryBackupLocation.Credential.Username,
	                ReplicationBackupLocationUser =
	                    this.replicationServerBackupLocation.Credential.Username,
	                PartialTargetRealmSelector = realmSelector,
	                EcHash = ek != null ? ek.GenerateKeyCheckValue().ToString() : null,
					DedupEnabled = virtualMachine.BackupSettings.DedupEnabled,
	                Key = sourceEncryptionKey
	            },
	            ReplicationHostId = this.virtualMachine.BackupSettings.ReplicationTargetHostId
	        };
	        return replicationSeedJobDetails;
        }

	    /// <summary>
	    /// Timer callback that sends a KeepAlive instruction for the import session. A success
	    /// clears the first-failure time. Failures only set seedImportkeepAliveFailed after they
	    /// have continued past KeepAliveDeafTimeout since the first failure in a row. For example,
	    /// with one-minute ticks and a five-minute deaf timeout, it fails once more than five
	    /// minutes of unbroken failures have passed.
	    /// </summary>
	    private void SeedImportKeepAliveDoWork(long count)
		{
			// If the previous tick is still sending, this tick does nothing, so slow sends do not
			// pile up extra calls on the server.
			if (!seedImportKeepAliveWorking)
			{
				try
				{
					seedImportKeepAliveWorking = true;
					this.clientProxy.JobsProxy.SendInstruction(this.controlConnectionDetails,
						new Instruction(InstructionType.KeepAlive, null), this.sessionId,
						false).ThrowIfError();
					// Any success resets the failure window, so only an unbroken run of failures
					// can reach the deaf timeout.
					seedImportKeepAliveFirstFailure = null;
				}
				catch (Exception ex)
				{
					logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Seed Import Keep Alive failed", ex);
					// The first failure only records its time; later failures compare against that
					// time to decide between waiting for a reconnect and giving up.
					if (seedImportKeepAliveFirstFailure != null)
					{
						// The flag set here makes the polling loop in WaitForSeedImportJobToFinish
						// stop, and disposing the subscription stops further ticks.
						if (DateTime.UtcNow - seedImportKeepAliveFirstFailure.Value > this.obsCommonOptions.KeepAliveDeafTimeout)
						{
							if (seedImportkeepAliveFailed == false)
							{
								logger.Trace(this, MethodBase.GetCurrentMethod(), "Aborting job", ex);
								seedImportkeepAliveFailed = true;
								seedImportSessionKeepAliveTimer?.Dispose();
								logger.Trace(this, MethodBase.GetCurrentMethod(), "Timer stopped");
							}
							else
							{
								logger.Trace(this, MethodBase.GetCurrentMethod(), "Job is already being aborted");
							}
						}
						else
						{
							logger.Trace(this, MethodBase.GetCurrentMethod(), "Waiting for reconnect...");
						}
					}
					else
					{
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Recording time");
						seedImportKeepAliveFirstFailure = DateTime.UtcNow;
					}
				}
				finally
				{
					seedImportKeepAliveWorking = false;
				}
			}
		}

            /// <summary>
            /// Polls the remote import's progress until it reports Finished, the deadline passes,
            /// or the keep-alive gives up. Each poll sends a progress instruction that also carries
            /// the abort flag, updates the progress display, then sleeps for up to 20 seconds. All
            /// exceptions, including the timeout and cancellation raised here, are caught and
            /// logged, so the caller never sees them.
            /// </summary>
            private void WaitForSeedImportJobToFinish(Action<BaseProgressObject> SetProgress)
            {
                try
                {
                    var js = new JsonSerializer();
                    // The deadline is rebuilt from WaitForSeedImportTimeout whenever the remote
                    // progress moves forward, so the timeout limits how long the remote side may
                    // stall, not how long the whole import may take.
                    Deadline dl = (Deadline)replicationControllerOptions.WaitForSeedImportTimeout;
                    // Starting one minute in the past makes the first iteration log the waiting
                    // message at once; afterwards it is logged at most every ten minutes.
                    var nextStatus = DateTime.UtcNow.AddMinutes(-1);
                    var seedImportProgressReturn =
                        new RemoteSecondaryReplicationSeedImportProgressReturn {
                            Finished = false
                        };
                    // The same 20-second figure sets the pause between polls and the pause between
                    // retries of one poll.
                    int delay = 20;
                    // The starting return object has Finished false so the loop runs at least
                    // once, unless the deadline has already passed or the keep-alive has already
                    // failed.
                    while (!seedImportProgressReturn.Finished && !dl.Expired
                           && !seedImportkeepAliveFailed)
                    {
                        if (DateTime.UtcNow > nextStatus)
                        {
                            logger.Trace(
                                this,
                                MethodBase.GetCurrentMethod(),
                                "Waiting for replication seed import to complete");
                            nextStatus = DateTime.UtcNow.AddMinutes(10);
                        }
                        // When cancellation has been requested, this poll carries abort true, so
                        // the remote side learns of the cancellation before the
                        // OperationCanceledException below stops the loop.
                        var seedImportProgressRequest = new RemoteSecondaryReplicationSeedImportProgressRequest
                        {
                            abort = cancellationToken.IsCancellationRequested
                        };
                        var seedImportProgressPayload =
                            js.Serialize(seedImportProgressRequest, false);
                        var seedInstr = new Instruction(
                                                        InstructionType.GetReplicationSeedProgress,
                                                        seedImportProgressPayload);
                        // Each poll may take up to five attempts with 20-second waits between them
                        // before its exception reaches the outer catch.
                        string resultResponse = SendProcessInstructionWithRetries(
                                                                                  () =>
                        {
                            return clientProxy.JobsProxy
                                              .SendInstruction(
                                                               controlConnectionDetails,
                                                               seedInstr,
                                                               sessionId,
                                                               false);
                        }, 5, delay * 1000);
                        seedImportProgressReturn =
                            js.Deserialize
                              <RemoteSecondaryReplicationSeedImportProgressReturn>(
                               resultResponse);
                        // Checked after the poll so the abort request above is sent first; the
                        // exception is then caught by the catch at the end of this method.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            throw new OperationCanceledException("ABORT");
                        }
                        if (!seedImportProgressReturn.Finished)
                        {
                            // The comparison runs before UpdateSeedImportProgress copies the new
                            // value into ImportProgressObject. For example, with local Current 40
                            // and remote ProgressCurrent 55 the deadline restarts, while a
                            // repeated 55 leaves it running.
                            if (ImportProgressObject.Current
                                < seedImportProgressReturn.ProgressCurrent)
                            {
                                dl = (Deadline)replicationControllerOptions
                                    .WaitForSeedImportTimeout;
                            }
                            UpdateSeedImportProgress(
                                                     SetProgress,
                                                     seedImportProgressReturn);
                            // SleepAtMost keeps the pause within what is left of the deadline, so
                            // the loop wakes in time to see that it has expired.
                            dl.SleepAtMost(TimeSpan.FromSeconds(delay));
                        }
                    }
                    // An error message from the remote side is logged in every case; when the loop
                    // ended unfinished, the branches below then decide between timeout, keep-alive
                    // failure and a plain stop.
                    if (seedImportProgressReturn.ErrorMessage != null)
                    {
                        logger.Trace(
                            this,
                            MethodBase.GetCurrentMethod(),
                            "Seed import from OBS returned: ",
                            seedImportProgressReturn.ErrorMessage);
                    }
                    if (seedImportProgressReturn.Finished)
                    {
                        logger.Trace(
                            this,
                            MethodBase.GetCurrentMethod(),
                            "Seed import finished");
                    }
                    else
                    {
                        // The TimeoutException thrown here is caught by the catch at the end of
                        // this method and only logged.
                        if (dl.Expired
                            && seedImportProgressReturn.Finished == false)
                        {
                            logger.Trace(
                                this,
                                MethodBase.GetCurrentMethod(),
                                "Timeout while waiting for Seed import");
                            throw new TimeoutException(
                                "ALTERR_VMREPLICATIONSOURCEMANAGER_025");
                        }
                        else if (seedImportkeepAliveFailed)
                        {
                            logger.Trace(
                                this,
                                MethodBase.GetCurrentMethod(),
                                "Seed import keep alive failed");
                        }
                        else
                        {
                            logger.Trace(
                                this, 
                                MethodBase.GetCurrentMethod(), 
                                "Seed import never finished");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in the wait ends up here and is logged only, so the caller
                    // carries on to dispose the timer and end the remote job as normal.
                    logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Error while waiting for seed import to complete: " +
                        ex);
                }
            }

            /// <summary>
            /// Maps the remote progress code, compared after ToUpper so case does not matter, onto
            /// ImportProgressObject and pushes it to the caller. Seeding shows real counts;
            /// finalising and every other code show an indeterminate marquee with zero counts and
            /// no abort.
            /// </summary>
            private void UpdateSeedImportProgress(
                Action<BaseProgressObject> SetProgress,
                RemoteSecondaryReplicationSeedImportProgressReturn progressReturn)
            {
                // ProgressCode must not be null here, because ToUpper is called on it directly; an
                // exception here would reach the catch in WaitForSeedImportJobToFinish and end the
                // wait.
                switch (progressReturn.ProgressCode.ToUpper())
                {
                    case "REPLICATIONSEEDING":
                        ImportProgressObject.CurrentSubOperationCode =
                            "REPLICATIONSEEDING";
                        // With ProgressTotal 0 there is nothing to measure, so the marquee shows.
                        // With Total 100 and Current 40 the bar shows 40 of 100 and abort is
                        // allowed; at Current 100 abort is no longer offered.
                        ImportProgressObject.ShowMarquee =
                            (progressReturn.ProgressTotal == 0);
                        ImportProgressObject.AllowAbort =
                            progressReturn.ProgressTotal > 0
                            &&
                            progressReturn.ProgressCurrent !=
                            progressReturn.ProgressTotal;
                        ImportProgressObject.Current =
                            progressReturn.ProgressCurrent;
                        ImportProgressObject.Total =
                            progressReturn.ProgressTotal;
                        break;
                    // During finalising the counts are reset to zero and abort is turned off.
                    case "REPLICATIONSEEDFINALISING":
                        ImportProgressObject.CurrentSubOperationCode =
                            "REPLICATIONSEEDFINALISING";
                        ImportProgressObject.ShowMarquee = true;
                        ImportProgressObject.AllowAbort = false;
                        ImportProgressObject.Current = 0;
                        ImportProgressObject.Total = 0;
                        break;
                    // PREPARING, CONNECTING and any unknown code all fall through to the same
                    // check display, so new remote codes still produce a valid progress state.
                    case "PREPARING":
                    case "CONNECTING":
                    default:
                        ImportProgressObject.CurrentSubOperationCode =
                            "REPLICATIONSEEDCHECK";
                        ImportProgressObject.ShowMarquee = true;
                        ImportProgressObject.AllowAbort = false;
                        ImportProgressObject.Current = 0;
                        ImportProgressObject.Total = 0;
                        break;
                }
                SetProgress.Invoke(ImportProgressObject);
            }

            /// <summary>
            /// Runs the send delegate until it returns without throwing, allowing at most
            /// maxRetries attempts in total, with cancellation checked before and after each wait.
            /// For example, maxRetries 5 means one try plus up to four retries. ThrowIfError runs
            /// outside the retry loop, so an error reported in a response is thrown at once and not
            /// retried.
            /// </summary>
            private string SendProcessInstructionWithRetries(Func<Resp::InstructionResponse> sendInstructionAction, int maxRetries, int delayBetweenRetries = 1000 * 60)
            {
                var attemptsMade = 1;
                var delay = TimeSpan.FromMilliseconds(delayBetweenRetries);
                Resp::InstructionResponse resultResponse = null;
                while (true)
                {
                    try
                    {
                        // Cleared before each attempt so a response from an earlier attempt can
                        // never be returned after a later attempt throws.
                        resultResponse = null;
                        resultResponse = sendInstructionAction();
                    }
                    catch (Exception ex)
                    {
                        logger
                            .TraceWarning(
                                          this,
                                          MethodBase.GetCurrentMethod(),
                                          "Failed while sending instruction to remote controller",
                                          ex);
                        // attemptsMade counts the calls already made, so retries stop once it
                        // reaches maxRetries; with maxRetries 1 the first failure is rethrown.
                        if (attemptsMade < maxRetries)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                throw new OperationCanceledException();
                            }
                            logger
                                .Trace(this,
                                       MethodBase.GetCurrentMethod(),
                                       string
                                           .Format("Waiting for {0} before retrying",
                                                   delay));
                            // Thread.Sleep blocks the calling thread for the whole delay;
                            // cancellation is only noticed when checked after the wait ends.
                            Thread.Sleep(delay);
                            if (cancellationToken.IsCancellationRequested)
                            {
                                throw new OperationCanceledException();
                            }
                            attemptsMade++;
                            logger
                                .Trace(this,
                                       MethodBase.GetCurrentMethod(),
                                       string
                                           .Format("Retrying to send: {0}",
                                                   attemptsMade));
                        }
                        else
                        {
                            logger
                                .Trace(this,
                                       MethodBase.GetCurrentMethod(),
                                       "Retries exceeded: giving up");
                            // The bare throw rethrows the last exception with its original stack
                            // trace, so the caller sees the real failure from the final attempt.
                            throw;
                        }
                        continue;
                    }
                    break;
                }
                // A delegate that returns null passes through as a null payload instead of an
                // error.
                resultResponse?.ThrowIfError();

                return resultResponse?.InstructionResponseJsonPayload;
            }

            /// <summary>
            /// Ends the remote import job and logs its result; a failure here, including an error
            /// reported in the response, is only logged, so it cannot replace the outcome of the
            /// import itself.
            /// </summary>
            private void EndRemoteJob()
            {
                try
                {
                    Resp::JobResultResponse resp = this
                        .clientProxy.JobsProxy
                        .EndJob(
                                controlConnectionDetails,
                                sessionId,
                                false);
                    resp.ThrowIfError();
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               string
                                   .Format("Replication import ended result: {0}",
                                           resp.Result));
                }
                catch (Exception ex)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "Cannot send EndJob instruction to server",
                               ex);
                }
            }

            /// <summary>
            /// Rejects the version before anything is sent when a file is of a type replication
            /// cannot handle (error 005) or when a disk cannot be sent incrementally (error 029).
            /// Each error string carries its details after "|^|" separators, and every offending
            /// file is logged before the first one is reported.
            /// </summary>
            private void CheckSourceDescriptors(
                IList<ExtendedStoreSourceDescriptor>
                    backupSourceDescriptors,
                IList<BackupFile> backupFiles)
            {
                // A descriptor passes this check only if its path is a VM disk, a configuration
                // file, a runtime file, or a Hyper-V 2016-or-later VM file; anything else is
                // collected.
                var nonReplicableFiles =
                    from d in backupSourceDescriptors
                    where
                        !SourceFileTypes
                            .IsFileVmDisk(
                                          d.OriginalPath)
                        && !SourceFileTypes
                            .IsConfigFile(
                                          d.OriginalPath)
                        && !SourceFileTypes
                            .IsRuntimeFile(
                                           d.OriginalPath)
                        && !SourceFileTypes
                            .IsHyperV2016OrLaterVmFile(
                                                       d.OriginalPath)
                    select d;
                // The query is deferred, so Any, the logging loop and First below each evaluate it
                // again over the same descriptors.
                if (nonReplicableFiles.Any())
                {
                    MethodBase currentMethod = MethodBase.GetCurrentMethod();
                    foreach (var f in nonReplicableFiles)
                    {
                        logger
                            .Trace(this,
                                   currentMethod,
                                   $"File {f.OriginalPath} of type {Paths.GetExtension(f.OriginalPath)} is not supported for replication");
                    }
                    // Only the first unsupported file goes into the exception, as the error code
                    // followed by "|^|", the original path, "|^|" and its extension.
                    var nonReplicableFile = nonReplicableFiles.First();
                    throw new Exception(
                                        "ALTERR_VMREPLICATIONSOURCEMANAGER_005"
                                        + "|^|"
                                        + nonReplicableFile
                                              .OriginalPath
                                        + "|^|"
                                        + Paths.GetExtension(
                                                            nonReplicableFile
                                                                .OriginalPath));
                }
                // A disk is only replicable incrementally if its change ranges are trustworthy. A
                // disk fails here only when it is not a first backup, is not new for recovery, has
                // change ranges other than Exact, and is not flagged AutoRecoverFile.
                // IsRecoveryNewFile raises error 021 unless RecoveryPreHandleCbtLogic succeeded
                // first, so that call must come before AddVersion.
                var invalidFiles =
                    from d in backupSourceDescriptors
                    where
                        SourceFileTypes
                            .IsFileVmDisk(d
                                              .OriginalPath)
                        && !d.FirstBackup
                        && !IsRecoveryNewFile(
                                              d
                                                  .OriginalPath)
                        && d.ChangeRangeType
                        != ChangeRangeTypes
                               .Exact
                        &&
                        !GetBackupFile(d, backupFiles)
                             .AutoRecoverFile
                    select d;
                // The loop logs every invalid disk but keeps only the first one seen, which is the
                // one named in error 029.
                ExtendedStoreSourceDescriptor invalidFile = null;
                foreach (var d in invalidFiles)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "File is neither first backup nor has CBT: "
                               + d.OriginalPath);
                    if (invalidFile == null)
                    {
                        invalidFile = d;
                    }
                }
                if (invalidFile != null)
                {
                    throw new Exception(
                                        "ALTERR_VMREPLICATIONSOURCEMANAGER_029"
                                        + "|^|"
                                        + invalidFile.OriginalPath);
                }
            }

            /// <summary>
            /// Builds one ReplicationFileDescriptor per source descriptor, in input order, and
            /// records in ReplicationFileMappings the path under which each file is later sent.
            /// Hyper-V disks carry their VHD sector size, block size and identifier; floppy and ISO
            /// files throw error 006.
            /// </summary>
            private Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication.ReplicationFileDescriptor[] GetReplicationFileDescriptors(IList<ExtendedStoreSourceDescriptor> backupSourceDescriptors, IList<BackupFile> backupFiles, HostOperatingSystemType sourceOperatingSystemType)
            {
                var replicationFileDescriptors = new List<ReplicationFileDescriptor>();
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                foreach (var sourceDescriptor in backupSourceDescriptors)
                {
                    int vhdSectorSize = 0;
                    int vhdBlockSize = 0;
                    var vhdIdentifier = Guid.Empty;
                    BackupFile backupFile = null;
                    // Only Hyper-V disks have a matching BackupFile looked up; for other files
                    // backupFile stays null, and the VHD values stay zero and Guid.Empty.
                    if (SourceFileTypes
                        .IsFileHyperVDisk(sourceDescriptor
                                              .OriginalPath))
                    {
                        backupFile = GetBackupFile(
                                                   sourceDescriptor,
                                                   backupFiles);
                        vhdSectorSize = backupFile.VHDSectorSize;
                        vhdBlockSize = backupFile.VHDBlockSize;
                        // An empty or null identifier becomes Guid.Empty; any other value must be
                        // parseable by the Guid constructor, otherwise a FormatException reaches
                        // AddVersion's catch.
                        vhdIdentifier =
                            string.IsNullOrEmpty(
                                                 backupFile.VHDIdentifier)
                                ? Guid.Empty
                                : new Guid(
                                           backupFile.VHDIdentifier);
                    }
                    else if (
                        SourceFileTypes
                            .IsVirtualFloppyFile(sourceDescriptor
                                                     .OriginalPath)
                        ||
                        SourceFileTypes
                            .IsIsoFile(sourceDescriptor
                                           .OriginalPath))
                    {
                        // Virtual floppy and ISO files are refused with error 006, which ends the
                        // whole version through AddVersion's catch.
                        logger
                            .Trace(this,
                                   MethodBase.GetCurrentMethod(),
                                   sourceDescriptor.OriginalPath
                                   +
                                   " is not a supported type for replication");
                        throw new Exception("ALTERR_VMREPLICATIONSOURCEMANAGER_006" +
                                            "|^|" +
                                            "{0}");
                    }
                    // IsRecoveryNewFile needs RecoveryPreHandleCbtLogic to have succeeded earlier;
                    // it tells the target whether to expect this file in full.
                    var isNewFile =
                        IsRecoveryNewFile(sourceDescriptor
                                              .OriginalPath);
                    Lannoto.Contracts.OffsiteServer.Service.Data
                          .PostArguments.Replication
                          .ReplicationFileDescriptor
                        replicationFileDescriptor;

                    //if we are dealing with a win2016 source, we need to populate the platform file path
                    //so that the tageting server (which might be a windows 2012 R2) can properly link the file without issues
                    if (sourceOperatingSystemType >=
                        HostOperatingSystemType.WindowsServer2016)
                    {

                        // Files without a BackupFile keep their original path as the platform
                        // path, so only Hyper-V disks can be sent under a different path.
                        string platformFilePath =
                            (backupFile == null)
                                ? sourceDescriptor.OriginalPath
                                : backupFile.PlatformFilePath;

                        replicationFileDescriptor =
                            ReplicationFileDescriptorMapper
                                .ToReplicationFileDescriptor(sourceDescriptor,
                                    platformFilePath, isNewFile,
                                    vhdBlockSize, vhdSectorSize,
                                    vhdIdentifier
                                    );

                        // Dictionary.Add throws on a path already present; keys use the default
                        // case-sensitive comparer and are kept for the life of this instance, so
                        // each original path may be added only once.
                        ReplicationFileMappings.Add(sourceDescriptor.OriginalPath,
                            platformFilePath);
                        //Items are tracked by OriginalFilePath, which is why this
                        //is PlatformFilePath not OriginalFilePath
                    }
                    else
                    {
                        // For older source systems the platform path equals the original path, so
                        // the mapping added below is an identity entry that keeps
                        // StartFileReplication's lookup working.
                        replicationFileDescriptor =
                            ReplicationFileDescriptorMapper
                                .ToReplicationFileDescriptor(sourceDescriptor,
                                    isNewFile);
                        ReplicationFileMappings.Add(sourceDescriptor.OriginalPath,
                            sourceDescriptor.OriginalPath);
                    }

                    replicationFileDescriptors.Add(
                        replicationFileDescriptor);
                    logger
                        .Trace(this,
                               currentMethod,
                               replicationFileDescriptor
                                   .ToString());
                }
                return replicationFileDescriptors.ToArray();
            }

            /// <summary>
            /// Finds the BackupFile whose source path matches the descriptor's original path,
            /// ignoring case. Single throws when there is no match or more than one, and callers
            /// let that exception end the version.
            /// </summary>
            private BackupFile GetBackupFile(
                ExtendedStoreSourceDescriptor descriptor,
                IList<BackupFile> backupFiles)
            {
                return
                    backupFiles
                        .Single(
                                x =>
                                    x.SourceFilePath
                                     .Equals(descriptor
                                                 .OriginalPath,
                                             StringComparison
                                                 .OrdinalIgnoreCase));
            }

            /// <summary>
            /// Begins sending one file: it looks up the platform path recorded by AddVersion and
            /// tells the transmitter to start that file. A path AddVersion never mapped throws
            /// KeyNotFoundException, which is recorded as error 007 with the original path appended
            /// after "|^|".
            /// </summary>
            public void StartFileReplication(string
                                                 originalFilePath)
            {
                try
                {
                    if (!performReplicationActions || ErrorOccured)
                    {
                        logger
                            .Trace(this,
                                   MethodBase.GetCurrentMethod(),
                                   $"Skipping PerformReplicationActions: {performReplicationActions} ErrorOccured: {ErrorOccured}");
                        return;
                    }
                    logger
                        .Trace(this, MethodBase.GetCurrentMethod(),
                               "Start original file replication "
                               + originalFilePath);
                    // The indexer uses the same case-sensitive comparer as when the entry was
                    // added, so the caller must pass the original path with exactly the same case.
                    string platformPath =
                        ReplicationFileMappings[originalFilePath];
                    logger
                        .Trace(this, MethodBase.GetCurrentMethod(),
                               "Start platform file path        "
                               + platformPath);
                    replicationDataTransmitter
                        .StartFile(platformPath);
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      "Replication failed!",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_007"
                                           +
                                           "|^|"
                                           + originalFilePath));
                }
            }

            /// <summary>
            /// Closes the current file on the transmitter and returns its statistics, logging how
            /// long the close took. It returns null when replication is skipped or when the close
            /// fails; the failure is recorded as error 008.
            /// </summary>
            public ReplicationDataTransmitterStatisticsSummary EndCurrentFileReplication()
            {
                try
                {
                    if (!performReplicationActions || ErrorOccured)
                    {
                        logger
                            .Trace(this,
                                   MethodBase.GetCurrentMethod(),
                                   $"Skipping PerformReplicationActions: {performReplicationActions} ErrorOccured: {ErrorOccured}");
                        return null;
                    }

                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "End current file replication");
                    // Timing starts just before EndCurrentFile, so the logged duration covers only
                    // the transmitter's close and any wait inside it.
                    DateTime now = DateTime.UtcNow;
                    ReplicationDataTransmitterStatisticsSummary stats = this
                        .replicationDataTransmitter.EndCurrentFile();
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "Current File replication ended took: "
                               +
                               StringUtilities
                                   .FormatTimeSpanAsHumanReadable(
                                                                  DateTime
                                                                      .UtcNow
                                                                      -
                                                                      now));
                    return stats;
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      "Replication failed!",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_008"));
                    return null;
                }
            }

            /// <summary>
            /// Opens a transmitter worker thread without logging the skip; a failure is recorded as
            /// error 009. Like the other transmitter calls, it needs a session start to have
            /// created the transmitter.
            /// </summary>
            public void OpenWorkerThread()
            {
                try
                {
                    if (!performReplicationActions || ErrorOccured)
                    {
                        return;
                    }
                    replicationDataTransmitter
                        .OpenWorkerThread();
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      "Replication failed!",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_009"));
                }
            }

            /// <summary>
            /// Closes the transmitter's worker thread; skipped silently when replication is
            /// inactive, with failures recorded as error 010.
            /// </summary>
            public void CloseWorkerThread()
            {
                try
                {
                    if (!performReplicationActions || ErrorOccured)
                    {
                        return;
                    }
                    replicationDataTransmitter
                        .CloseWorkerThread();
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      "Replication failed!",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_010"));
                }
            }

            /// <summary>
            /// Hands one block to the transmitter. The skip is silent, so a block sent after an
            /// error was recorded is dropped without a log line; a send failure is recorded as
            /// error 011.
            /// </summary>
            public void TransferBlock(ReplicationBlockDetails blockDetails)
            {
                try
                {
                    if (!performReplicationActions || ErrorOccured)
                    {
                        return;
                    }
                    replicationDataTransmitter
                        .SendReplicationBlock(blockDetails);
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      "Replication failed!",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_011"));
                }
            }

            /// <summary>
            /// Returns null when no transmitter exists, because the null-conditional chain stops at
            /// the transmitter. It returns the transmitter's first error message when one is set,
            /// and an empty string otherwise.
            /// </summary>
            protected override string GetReplicationOtherError()
            {
                if (replicationDataTransmitter == null || replicationDataTransmitter.FirstError != null)
                {
                    return replicationDataTransmitter?.FirstError.Message;
                }
                return string.Empty;
            }

            /// <summary>
            /// Uploads the local mapping file through the transmitter; skipped when replication is
            /// inactive, with failures recorded as error 012.
            /// </summary>
            public void UploadMappingFile(string mappingFilePath)
            {
                try
                {
                    if (!performReplicationActions || ErrorOccured)
                    {
                        logger
                            .Trace(this,
                                   MethodBase.GetCurrentMethod(),
                                   "Skipping upload of mapping file as an error has occured");
                        return;
                    }
                    replicationDataTransmitter
                        .UploadMappingFile(mappingFilePath);
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      "Replication upload mapping file failed!",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_012"));
                }
            }

            /// <summary>
            /// Downloads the target's mapping file to downloadFilePath through the transmitter;
            /// ExpectedVersion is accepted but not passed on. Failures are recorded as error 013.
            /// </summary>
            public void DownloadMappingFile(
                string downloadFilePath, DateTime ExpectedVersion)
            {
                try
                {
                    if (!performReplicationActions || ErrorOccured)
                    {
                        logger
                            .Trace(this,
                                   MethodBase.GetCurrentMethod(),
                                   "Skipping download of mapping file as an error has occured");
                        return;
                    }
                    replicationDataTransmitter
                        .DownloadMappingFile(downloadFilePath);
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      "Replication download mapping file failed!",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_013"));
                }
            }

            /// <summary>
            /// Must succeed before AddVersion, IsRecoveryNewFile and RecoveryFileCbt. It stores
            /// whether recovery is needed and, if so, compares the local mapping database for the
            /// last backup with the target's downloaded one and fills RecoveryFilesDetails. Any
            /// failure, including error 026 from CheckRecoveryRequired, is recorded as error 014
            /// and leaves the success flag unset.
            /// </summary>
            public void RecoveryPreHandleCbtLogic(
                DateTime? LastSuccessfulBackupVersion,
                bool isMilestone)
            {
                if (!performReplicationActions || ErrorOccured)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "Skipping pre handle cbt logic as an error has occured");
                    return;
                }
                try
                {
                    // The result is stored because IsRecoveryNewFile and RecoveryFileCbt read it
                    // for every file instead of repeating the check.
                    recoveryRequired =
                        CheckRecoveryRequired(
                                              LastSuccessfulBackupVersion);
                    if (recoveryRequired)
                    {
                        // CheckRecoveryRequired returns true when the target has versions but no
                        // local backup exists; without a local mapping there is nothing to
                        // compare, so error 027 is raised.
                        if (!LastSuccessfulBackupVersion.HasValue)
                        {
                            logger
                                .Trace(this,
                                       MethodBase
                                           .GetCurrentMethod(),
                                       "Recovery is required but backup is first version");
                            throw new Exception(
                                                "ALTERR_VMREPLICATIONSOURCEMANAGER_027");
                        }
                        // The local mapping is fetched before the download, so a non-milestone
                        // backup or a missing local file fails before any transfer from the
                        // target.
                        string localLastMappingFilePath =
                            GetLatestSuccessfulBackupMappingFile(
                                                                 LastSuccessfulBackupVersion,
                                                                 isMilestone);
                        string replicationLastMappingFilePath =
                            GetLastReplicationMappingFile();
                        
                        AnalyseReplicationRecoveryMappingFiles(
                                                               localLastMappingFilePath,
                                                               replicationLastMappingFilePath);
                    }
                    // Set only when every step above succeeded, including the case where no
                    // recovery was needed; the per-file methods refuse to run until this flag is
                    // true.
                    preHandleCbtLogicCalledSuccess = true;
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      "Unable to perform recovery",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_014"));
                }
            }

            /// <summary>
            /// Returns the path of the local mapping database for the last successful backup, as
            /// given by getMappingDelegate. It requires a version, requires the current backup to
            /// be a milestone, and requires the returned path to exist, throwing errors 015, 016
            /// and 017 respectively.
            /// </summary>
            private string GetLatestSuccessfulBackupMappingFile(
                DateTime? LastSuccessfulBackupVersion,
                bool isMilestone)
            {
                if (LastSuccessfulBackupVersion == null)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "No last successful backup version available and recovery is required");
                    throw new Exception(
                                        "ALTERR_VMREPLICATIONSOURCEMANAGER_015");
                }
                // Recovery may add change ranges beyond the normal CBT set, so it is only allowed
                // when the current backup is a milestone.
                if (!isMilestone)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "Recovery can only be performed during a milestone backup");
                    throw new Exception(
                                        "ALTERR_VMREPLICATIONSOURCEMANAGER_016");
                }
                // The delegate maps a version timestamp to a file path; a null result or a path
                // that does not exist is treated the same way and raises error 017.
                string folderLocation =
                    getMappingDelegate(LastSuccessfulBackupVersion
                                           .Value);
                if (folderLocation == null
                    || !FileOp.Exists(folderLocation))
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               $"Unable to get mapping database for version {LastSuccessfulBackupVersion}");
                    throw new Exception(
                                        "ALTERR_VMREPLICATIONSOURCEMANAGER_017");
                }
                return folderLocation;
            }

            /// <summary>
            /// Downloads the target's mapping database for its last successful version into the
            /// persistent temporary folder, checks that it arrived, and decompresses it next to the
            /// download. The returned path is the uncompressed file.
            /// </summary>
            private string GetLastReplicationMappingFile()
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                // DateTime.MinValue, the default, stands for "no version sent", so there is no
                // file name to request and the method stops with error 018.
                if (startReplicationResponse.LastSuccessful == default(DateTime))
                {
                    logger
                        .Trace(this,
                               currentMethod,
                               $"Unable to get mapping database for latest version at target as version is not set {startReplicationResponse.LastSuccessful}");
                    //default date time returned from OBS.. it never sent the last successful version
                    throw new Exception(
                                        "ALTERR_VMREPLICATIONSOURCEMANAGER_018");
                }
                logger
                    .Trace(this, currentMethod,
                           $"{startReplicationResponse.LastSuccessful} mapping is not available in local repository so downloading from replication target");
                // Both file names come from the version timestamp through the patterns below. With
                // a UTC timestamp the K specifier writes Z, giving a name of the form
                // Map<yyyyMMdd>T<HHmmss>Z.altdb.altc for the download.
                string localMappingDownload =
                    Paths.Combine(
                                  persistentTemporaryFolderProvider
                                      .FolderPath,
                                  string
                                      .Format(
                                              MappingDbCompressedPattern,
                                              startReplicationResponse
                                                  .LastSuccessful));
                replicationDataTransmitter
                    .DownloadMappingFile(localMappingDownload);
                if (!FileOp.Exists(localMappingDownload))
                {
                    logger
                        .Trace(this,
                               currentMethod,
                               $"Unable to perform recovery as latest version at target as version is not available {startReplicationResponse.LastSuccessful}");
                    throw new Exception(
                                        "ALTERR_VMREPLICATIONSOURCEMANAGER_019");
                }
                // The decompressed name uses the same timestamp without the .altc suffix, so the
                // two files sit side by side in the temporary folder.
                string tempDecompressFile =
                    Paths.Combine(
                                  persistentTemporaryFolderProvider
                                      .FolderPath,
                                  string
                                      .Format(MappingDbPattern,
                                              startReplicationResponse
                                                  .LastSuccessful));
                logger
                    .Trace(this, currentMethod,
                           "Decompressing downloaded mapping file");
                // decompressFileDelegate receives the source path first and the target path
                // second; whatever it throws reaches RecoveryPreHandleCbtLogic's catch.
                decompressFileDelegate(localMappingDownload,
                                       tempDecompressFile);
                logger
                    .Trace(this, currentMethod,
                           "Decompress complete");
                return tempDecompressFile;
            }

            /// <summary>
            /// Opens both mapping databases and walks every file of the local backup mapping. Files
            /// missing from the target's mapping are recorded as NewFile. Matching files are
            /// recorded as IncrementalChangeFile with the ranges that differ between the target's
            /// version and the local one. Files that exist only on the target are not recorded.
            /// </summary>
            private void AnalyseReplicationRecoveryMappingFiles(
                string latestBackupMappingFilePath, 
                string latestReplicationMilestoneFilePath)
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                using (IMappingDatabaseConnection latestSuccessfulVersionMapping =
                    MappingDatabaseHelper
                        .OpenMappingDatabase(latestBackupMappingFilePath))
                using (IMappingDatabaseConnection lastReplicationMilestoneMapping =
                    MappingDatabaseHelper
                        .OpenMappingDatabase(latestReplicationMilestoneFilePath)
                )
                {
                    // The downloaded mapping must describe exactly the version the target
                    // reported, otherwise the computed differences would be based on the wrong
                    // state.
                    CheckLastReplicationMappingVersion(
                        lastReplicationMilestoneMapping);
                    List<SourceFile> latestBackupFileDetails =
                        latestSuccessfulVersionMapping
                            .GetSourceFiles().ToList();
                    List<SourceFile> lastReplicationMilestoneFileDetails =
                        lastReplicationMilestoneMapping
                            .GetSourceFiles().ToList();
                    foreach (SourceFile backupFileDetail in
                        latestBackupFileDetails)
                    {
                        Tracer.Info("Analyzing file: " + backupFileDetail.Filename, this);
                        // Files are matched by name ignoring case, and SingleOrDefault throws if
                        // the target's mapping holds two names that differ only in case.
                        SourceFile originalFileDetail =
                            lastReplicationMilestoneFileDetails
                                .SingleOrDefault(
                                    x =>
                                        x.Filename
                                            .Equals(
                                                backupFileDetail
                                                    .Filename,
                                                StringComparison
                                                    .OrdinalIgnoreCase));
                        // A file the target has never seen must be sent in full, so only its local
                        // name and mapping id are recorded.
                        if (originalFileDetail == null)
                        {
                            Tracer.Info("New file detected: " + backupFileDetail.Filename,
                                this);
                            RecoveryFileDetails newRecoveryFileDetail =
                                new RecoveryFileDetails
                                {
                                    BackupFilePath =
                                        backupFileDetail.Filename,
                                    BackupMappingFileId =
                                        (int) backupFileDetail.Id,
                                    RecoveryFileType =
                                        RecoveryFileType.NewFile
                                };
                            RecoveryFilesDetails.Add(
                                                     newRecoveryFileDetail
                                                         .BackupFilePath,
                                                     newRecoveryFileDetail);
                        }
                        else
                        {
                            Tracer.Info("Recovery CBT for file required: " + backupFileDetail.Filename,
                                this);
                            RecoveryFileDetails newRecoveryFileDetail =
                                new RecoveryFileDetails
                                {
                                    BackupFilePath =
                                        backupFileDetail.Filename,
                                    BackupMappingFileId =
                                        (int) backupFileDetail.Id,
                                    ReplicationFilePath =
                                        originalFileDetail.Filename,
                                    ReplicationMappingFileId =
                                        (int) originalFileDetail.Id,
                                    RecoveryFileType =
                                        RecoveryFileType
                                            .IncrementalChangeFile,
                                };

                            // The ranges are computed with the target's milestone mapping as the
                            // first argument and the local mapping as the second; RecoveryFileCbt
                            // later merges them with the current backup's changes.
                            newRecoveryFileDetail.ChangeRanges =
                                MappingComparer
                                    .MappingDifferencesList(
                                                            (IMappingDatabase)lastReplicationMilestoneMapping,
                                                            originalFileDetail
                                                                .Id,
                                                            (IMappingDatabase)latestSuccessfulVersionMapping,
                                                            backupFileDetail
                                                                .Id);
                            // RecoveryFilesDetails compares keys ignoring case, and Add throws on
                            // a repeated key, so two local files whose names differ only in case
                            // end recovery through the caller's catch.
                            RecoveryFilesDetails.Add(
                                                     newRecoveryFileDetail
                                                         .BackupFilePath,
                                                     newRecoveryFileDetail);
                        }
                    }
                }
            }

            /// <summary>
            /// Compares the version stored inside the downloaded mapping database with the target's
            /// reported last version, and throws error 020 after logging both values when they
            /// differ.
            /// </summary>
            private void CheckLastReplicationMappingVersion(
                IMappingDatabaseConnection replicationMapping)
            {
                DateTime mappingReplicationVersion =
                    replicationMapping.GetBackupVersion();
                if (!mappingReplicationVersion
                         .Equals(startReplicationResponse
                                     .LastSuccessful))
                {
                    Tracer.Error("Last Successful Replication Version does not match mapping replication version",
                        this);
                    Tracer.Error(
                                 "Last Succesfull Replication Version: " +
                                 startReplicationResponse
                                     .LastSuccessful, this);
                    Tracer.Error("Replication Mapping Version:                   " +
                                 mappingReplicationVersion, this);
                    throw new Exception(
                                        "ALTERR_VMREPLICATIONSOURCEMANAGER_020");
                }
            }

            /// <summary>
            /// Tells the caller whether a file must be sent in full. The order of checks is:
            /// inactive or errored gives false, missing pre-handle call records error 021 and gives
            /// false, first version gives true, no recovery gives false, a NewFile entry gives
            /// true, any other entry gives false. A file with no entry gives true.
            /// </summary>
            public bool IsRecoveryNewFile(string originalFilePath)
            {
                if (!performReplicationActions || ErrorOccured)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "Skipping recovery check of file " +
                               originalFilePath +
                               " as an error has occurred");
                    return false;
                }
                // Calling this before RecoveryPreHandleCbtLogic would answer without the recovery
                // details, so it records error 021 instead of guessing.
                if (!preHandleCbtLogicCalledSuccess)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "RecoveryPreHandleCbtLogic not called yet!");
                    SetError(new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_021"),
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_021"));
                    return false;
                }
                // On a first version the target holds no data, so every file counts as new.
                if (startReplicationResponse.IsFirstVersion)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               originalFilePath +
                               " is marked as a new file as replication is first version");
                    return true;
                }
                // Without recovery the normal CBT ranges apply, so no file is forced to be sent in
                // full.
                if (!recoveryRequired)
                {
                    return false;
                }
                RecoveryFileDetails recoveryFileDetail;
                // A file the target already has maps to an IncrementalChangeFile entry and returns
                // false; only NewFile entries and files with no entry return true.
                if (RecoveryFilesDetails
                    .TryGetValue(originalFilePath,
                                 out recoveryFileDetail))
                {
                    if (recoveryFileDetail.RecoveryFileType ==
                        RecoveryFileType.NewFile)
                    {
                        logger
                            .Trace(this,
                                   MethodBase.GetCurrentMethod(),
                                   originalFilePath +
                                   " is a new file for this version");
                        return true;
                    }
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               originalFilePath +
                               " is not a new file for this version");
                    return false;
                }
                logger
                    .Trace(this,
                           MethodBase.GetCurrentMethod(),
                           originalFilePath +
                           " is a new file for this version");
                return true;
            }

            /// <summary>
            /// When recovery is active and the file has an IncrementalChangeFile entry, it replaces
            /// the caller's ranges with the result of MappingComparer.MergeSortedRegionLists over
            /// those ranges, the stored recovery ranges and fileLength, then returns true. In every
            /// other case the caller's ranges are left unchanged and it returns false.
            /// </summary>
            public bool RecoveryFileCbt(string originalFilePath,
                                        ref SortedList<long, long>
                                            ChangeRangesSinceLastBackup,
                                        long fileLength)
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();
                if (!performReplicationActions || ErrorOccured)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "Skipping recovery check of file " +
                               originalFilePath +
                               " as an error has occured");
                    return false;
                }
                if (!preHandleCbtLogicCalledSuccess)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "RecoveryPreHandleCbtLogic not called yet!");
                    SetError(new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_022"),
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_022"));
                    return false;
                }
                // Without recovery the caller's CBT ranges are already correct for the target, so
                // they are left as they are.
                if (!recoveryRequired)
                {
                    logger
                        .Trace(this,
                               MethodBase.GetCurrentMethod(),
                               "Recovery not required!");
                    return false;
                }
                try
                {
                    RecoveryFileDetails recoveryFileDetail;
                    // A NewFile entry falls through to the final return false without logging;
                    // only a file with no entry logs that its original ranges are reused.
                    if (RecoveryFilesDetails
                        .TryGetValue(originalFilePath,
                                     out recoveryFileDetail))
                    {
                        logger
                            .Trace(this, currentMethod,
                                   $"{originalFilePath} Recovery File Type: {recoveryFileDetail.RecoveryFileType}");
                        if (recoveryFileDetail.RecoveryFileType ==
                            RecoveryFileType.IncrementalChangeFile)
                        {
                            logger
                                .Trace(this, currentMethod,
                                       originalFilePath +
                                       " changes between latest replication milestone and previous backup");
                            TraceChangeRanges(
                                              originalFilePath,
                                              recoveryFileDetail
                                                  .ChangeRanges,
                                              currentMethod);
                            logger
                                .Trace(this, currentMethod,
                                       "Merging changed changes between latest replication milestone, previous backup and this backup");
                            // The merge takes the current backup's ranges first, the stored
                            // recovery ranges second, and fileLength last.
                            SortedList<long, long> mergedChangeRanges =
                                MappingComparer
                                    .MergeSortedRegionLists(
                                                            ChangeRangesSinceLastBackup,
                                                            recoveryFileDetail
                                                                .ChangeRanges,
                                                            fileLength);
                            logger
                                .Trace(this, currentMethod,
                                       originalFilePath +
                                       " changes between latest replication milestone and this backup");
                            TraceChangeRanges(originalFilePath,
                                              mergedChangeRanges,
                                              currentMethod);
                            // The ref parameter lets the caller's variable point to the merged
                            // list, so the caller's later block reads use the ranges from the
                            // target's version up to this backup.
                            ChangeRangesSinceLastBackup =
                                mergedChangeRanges;
                            return true;
                        }
                    }
                    else
                    {
                        // A file with no recovery entry is sent with its ranges unchanged;
                        // IsRecoveryNewFile has already marked such a file as new.
                        logger
                            .Trace(this, currentMethod,
                                   originalFilePath +
                                   " is a new file reusing original ranges");
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    logger
                        .TraceWarning(this,
                                      MethodBase
                                          .GetCurrentMethod(),
                                      originalFilePath +
                                      " Recovery cbt failed",
                                      ex);
                    SetError(ex,
                             new Exception(
                                           "ALTERR_VMREPLICATIONSOURCEMANAGER_023"));
                    return false;
                }
            }

            /// <summary>
            /// Logs a range list as one offset and length pair per line, followed by the entry
            /// count and total length. For example, entries 0:4096 and 65536:8192 give 2 changes
            /// for a total of 12288. Long lists are split into several log calls.
            /// </summary>
            private void TraceChangeRanges(string fileName,
                                           SortedList<long, long>
                                               ranges,
                                           MethodBase methodBase)
            {
                StringBuilder sb =
                    new StringBuilder();
                int entries = 0;
                long lengthRanges = 0;
                try
                {
                    sb.Append("Offset, Length");
                    foreach (var entry in ranges)
                    {
                        entries++;
                        lengthRanges += entry.Value;
                        // Once the buffer passes 10000 characters it is logged with a continued
                        // marker and restarted with the header, which keeps each log entry
                        // bounded.
                        if (sb.Length >
                            10000)
                        {
                            sb.AppendLine();
                            sb.Append("\t<continued>");
                            logger
                                .Trace(this,
                                       methodBase,
                                       sb.ToString());
                            sb.Clear();
                            sb.Append(
                                      "Offset, Length");
                        }
                        sb.AppendLine();
                        sb.Append('\t')
                          .Append(entry.Key)
                          .Append(", ")
                          .Append(entry.Value);
                    }
                    // An empty list still produces a log entry that says "No changes", so the
                    // trace shows that the file was looked at.
                    if (ranges.Count == 0)
                    {
                        sb.AppendLine();
                        sb.Append("\tNo changes");
                    }
                    sb.AppendLine();
                    sb.Append(
                              "\tCompleted adding " +
                              entries +
                              " changes for total changes " +
                              lengthRanges);
                }
                finally
                {
                    // Runs in finally, so the buffered lines and the file name are logged even if
                    // enumerating the ranges throws.
                    sb.AppendLine();
                    sb.Append(
                              "\tFinished Populating changed blocks for: " +
                              fileName);
                    logger
                        .Trace(this,
                               methodBase,
                               sb.ToString());
                }
            }

            /// <summary>
            /// After the base handling, the transmitter is handed back to the factory and the field
            /// is cleared, so the next StartReplicationSession creates a new one instead of reusing
            /// the released one.
            /// </summary>
            protected override void ReplicationSessionEnded()
            {
                base.ReplicationSessionEnded();
                if (this.replicationDataTransmitter != null)
                {
                    this.replicationDataTransmitterFactory.Release(
                        this.replicationDataTransmitter);
                    this.replicationDataTransmitter = null;
                }
            }

            /// <summary>
            /// Releases a transmitter still held when the manager is disposed, after the base
            /// disposal has run.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();
                if (this.replicationDataTransmitter != null)
                {
                    this.replicationDataTransmitterFactory
                        .Release(replicationDataTransmitter);
                }
            }

            #region |    Declarations    |

            /// <summary>
            /// Name of the compressed mapping database downloaded from the target. The K specifier
            /// writes Z for UTC values, an offset for local values and nothing for unspecified
            /// ones.
            /// </summary>
            public const string MappingDbCompressedPattern =
                "Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc";

            /// <summary>
            /// Name of the decompressed mapping database; it matches the compressed name without
            /// the .altc suffix.
            /// </summary>
            public const string MappingDbPattern =
                "Map{0:yyyyMMdd'T'HHmmssK}.altdb";

            /// <summary>
            /// Read only by PerformPreStartSessionChecks, to decide whether the licence allows
            /// replication.
            /// </summary>
            private readonly Vmb.SharedContracts.Data.Licensing.LicenseDetails licenseDetails;

            private readonly IReplicationDataTransmitterFactory replicationDataTransmitterFactory;

            private readonly IPersistentTemporaryFolderProvider persistentTemporaryFolderProvider;

            private readonly Func<DateTime, string> getMappingDelegate;

            private readonly Action<string, string> decompressFileDelegate;

            /// <summary>
            /// Set only by RecoveryPreHandleCbtLogic after it completes without an exception; the
            /// per-file recovery methods record errors 021 and 022 while it is false.
            /// </summary>
            private bool preHandleCbtLogicCalledSuccess;

            /// <summary>
            /// Result of CheckRecoveryRequired, stored during the pre-handle call and read for
            /// every file afterwards.
            /// </summary>
            private bool recoveryRequired;

            /// <summary>
            /// May be null or empty; GetSecondaryBackupLocation then reports no seed source.
            /// </summary>
            private List<BackupLocationPool> secondaryRepositoryPools;

            private readonly string replicationRepositoryPoolId;

            /// <summary>
            /// Keyed by the file names from the local backup mapping, compared ignoring case, and
            /// filled only when recovery is required.
            /// </summary>
            private Dictionary<string, RecoveryFileDetails>
                RecoveryFilesDetails =
                    new Dictionary<string,
                        RecoveryFileDetails>(
                                             StringComparer
                                                 .OrdinalIgnoreCase);

            /// <summary>
            /// Created in StartReplicationSession and released and set to null in
            /// ReplicationSessionEnded; every transfer call goes through it.
            /// </summary>
            private IReplicationDataTransmitter replicationDataTransmitter;

            /// <summary>
            /// Maps each original file path to the path sent to the transmitter. The default
            /// comparer makes lookups case-sensitive, unlike RecoveryFilesDetails.
            /// </summary>
            private Dictionary<string, string>
                ReplicationFileMappings =
                    new Dictionary<string, string>();

            /// <summary>
            /// Rx subscription for keep-alive ticks during a seed import; disposed in
            /// PerformReplicationSeedImportJob's finally block, or earlier by the keep-alive
            /// callback when it gives up.
            /// </summary>
            private IDisposable seedImportSessionKeepAliveTimer;

            /// <summary>
            /// Set by the keep-alive callback when failures outlast the deaf timeout, and read by
            /// the polling loop to stop waiting; this class only ever sets it to true.
            /// </summary>
            private bool seedImportkeepAliveFailed;

            /// <summary>
            /// True while a keep-alive send is in progress, so an overlapping tick returns without
            /// sending.
            /// </summary>
            private bool seedImportKeepAliveWorking;

            /// <summary>
            /// Time of the first keep-alive failure in the current run of failures, or null after a
            /// success.
            /// </summary>
            private DateTime? seedImportKeepAliveFirstFailure;

            /// <summary>
            /// Working copy of the caller's progress shown during the seed import;
            /// UpdateSeedImportProgress changes it in place and the wait loop reads its Current
            /// value to decide whether the deadline should restart.
            /// </summary>
            private BaseProgressObject ImportProgressObject;
            #endregion
            
    }
}
