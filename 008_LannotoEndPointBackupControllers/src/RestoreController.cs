/*
 * Runs a restore job for an endpoint backup by handing the work to a Windows agent controller from
 * the provider factory. PreOperations rejects unlicensed jobs and fills the file level restore
 * result entry. MainOperations opens and initialises the backup store, derives the decryption key,
 * chooses a zip, whole disk or file level controller and runs it. FinaliseOperations saves the
 * entry that run returned and detaches from the controller's progress events. The agent controller
 * is held in a field shared by MainOperations, FinaliseOperations and OnAbort, so abort and
 * cleanup only reach it after MainOperations has created it.
 */
using Lannoto.Common.Backup;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Providers.Security;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.EndPointBackup.Controllers
{
    using Constants = Lannoto.EndPointBackup.Providers.Security.Constants;

    /// <summary>
    /// Controller class that handles restore operations.
    /// </summary>
    public class RestoreController : BaseController
    {
        /// <summary>
        /// Null until MainOperations creates the controller, which is why OnAbort and
        /// FinaliseOperations check for null before using it.
        /// </summary>
        private IController winAgentController = null;
        private readonly RestoreDetails restoreDetails;
        private bool isLicenseValid;

        /// <summary>
        /// Only stores the details and the license flag; the license is checked later in
        /// PreOperations, so an unlicensed job can still be constructed.
        /// </summary>
        public RestoreController(Guid jobId, RestoreDetails restoreDetails, IResultStore resultStore, ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, CancellationToken cancellationToken, bool isLicenseValid)
            : base(jobId, resultStore, logger, updateProgressEvent, cancellationToken, JobOperationTypes.Restore)
        {
            this.restoreDetails = restoreDetails;
            this.isLicenseValid = isLicenseValid;
        }

        protected override void PreOperations()
        {
            if (!this.isLicenseValid)
            {
                log.Error("Restore job could not start. This product is not licensed", this, nameof(PreOperations));
                // The error info is written to the result entry as JSON before the throw, so the
                // stored result records why the restore never started.
                var alteroError = new LannotoError(nameof(Lannoto.EndPointBackup.Resources.Strings.CoreServiceStrings.FailedToStartRestoreLicenseError), typeof(Lannoto.EndPointBackup.Resources.Strings.CoreServiceStrings));
                resultEntry.DbErrorText = alteroError.ErrorInfo.ToJsonString();
                throw alteroError;
            }

            PopulateResultEntry();
            SendQueuedProgress();
        }

        private void PopulateResultEntry()
        {
            // The cast throws InvalidCastException if the entry supplied by the base is of any
            // other type.
            FlrResultEntry entry = (FlrResultEntry)resultEntry;
            entry.RealmId = restoreDetails.RealmId;
            entry.RestoreHost = Utilities.GetMachineName();
            entry.RestoreType = RestoreTypes.FullOrVolumes;
            // Only a null file id list switches the recorded type to FlrRecovery; any list, even
            // an empty one, keeps FullOrVolumes.
            if(restoreDetails.FileIdsToRestore == null)
            {
                entry.RestoreType = RestoreTypes.FlrRecovery;
            }
        }

        protected override void MainOperations()
        {
            WindowsAgent.Factory.Providers providerFactory = base.GetWindowsAgentProviderFactory();

            DateTime restoreVersion = restoreDetails.RestoreVersion;

            WindowsAgentLocation backupLocation = new WindowsAgentLocation(restoreDetails.BackupLocation);
            EncryptionKey encryptionKey = null;
            try
            {
                // A null or empty key string leaves encryptionKey null, and that null is passed to
                // the volume query and the restore parameters; otherwise the key is derived with
                // the agent pepper.
                if (!string.IsNullOrEmpty(restoreDetails.EncryptionKey))
                {
                    encryptionKey = new CryptographyProvider().CreateEncryptionKey(restoreDetails.EncryptionKey, Constants.AgentPepper);
                }
                WindowsAgent.Contracts.Interfaces.Repository.IStore store = providerFactory.GetSblStoreProvider(backupLocation, log);
                // The store is initialised for the endpoint before it is queried for volumes or
                // handed to the controller.
                store.Init(restoreDetails.EndpointToRestore);
                WindowsAgent.Factory.Providers.ControllerType controllerType = WindowsAgent.Factory.Providers.ControllerType.FileLevelRestore;
                FileRestoreParameters parameters = new FileRestoreParameters
                {
                    VersionTimestamp = restoreVersion,
                    DecryptionKey = encryptionKey,
                    RealmId = restoreDetails.RealmId,
                    Entity = restoreDetails.EndpointToRestore,
                    FileIdsToRestore = restoreDetails.FileIdsToRestore
                };

                // A bad restore location is logged with its cause and then turned into a localised
                // LannotoError for the job result.
                try
                {
                    parameters.RestoreLocation = new WindowsAgentLocation(restoreDetails.RestoreLocation);
                }
                catch (Exception ex)
                {
                    log.Error("Failed to set restore location.", ex, this);
                    throw new LannotoError(nameof(Lannoto.EndPointBackup.Resources.Strings.EndpointAgentStrings.FailedToSetRestoreLocation), typeof(Lannoto.EndPointBackup.Resources.Strings.EndpointAgentStrings));
                }

                // Zip output takes precedence: when RestoreToZip is set, RestoreType is not
                // consulted and no disk indexes are collected. Otherwise FullOrVolumes selects a
                // disk restore and any other type keeps the file level default.
                if (restoreDetails.RestoreToZip)
                {
                    controllerType = WindowsAgent.Factory.Providers.ControllerType.FileLevelRestoreZip;
                }
                else
                {
                    if (restoreDetails.RestoreType == RestoreType.FullOrVolumes)
                    {
                        controllerType = WindowsAgent.Factory.Providers.ControllerType.RestoreDisk;
                        foreach (KeyValuePair<DiskResult, System.Collections.Generic.List<WindowsAgent.Contracts.Data.SavedVolumeDetails>> disk in store.GetVolumesAvailableForRestore(restoreDetails.RealmId, restoreDetails.RestoreVersion, encryptionKey))
                        {
                            // Identifiers are expected in the form "Disk N": "Disk 2" becomes "2"
                            // and then index 2. Any other form makes Convert.ToInt32 throw
                            // FormatException.
                            int index = Convert.ToInt32(disk.Key.DiskIdentifier.Replace("Disk ", ""));
                            parameters.DiskIndexes.Add(index);
                        }
                    }
                }

                this.winAgentController = providerFactory.GetController(jobId: jobId, controllerType: controllerType, controllerParameters: parameters, storeProvider: store, logger: log, cancellationToken: cancellationToken);
                this.winAgentController.ProgressReport += this.ProgressUpdate;

                // A cancellation that arrived before the field was set is forwarded here, because
                // OnAbort does nothing while winAgentController is still null.
                if (cancellationToken.IsCancellationRequested)
                {
                    this.winAgentController.Abort();
                }

                // The returned entry replaces the one filled in PreOperations, so
                // FinaliseOperations stores what the agent controller produced.
                this.resultEntry = this.winAgentController.Run();
            }
            finally
            {
                // Clears the derived key whether the restore succeeded or threw.
                encryptionKey?.Clear();
            }
        }

        protected override void PostOperations()
        {
         
        }

        protected override void FinaliseOperations()
        {
            // Restores to EPM are stored with an empty machine id; all others use the endpoint's
            // MachineId. The next line's cast requires the result entry to be a
            // PhysicalMachineFileEntry.
            string machineId = this.restoreDetails.RestoreToEpm ? string.Empty : this.restoreDetails.EndpointToRestore.MachineId;

            ((PhysicalMachineFileEntry)this.resultEntry).MachineName = this.restoreDetails.EndpointMachineName;
            this.resultStore.AddResultEntry(this.resultEntry, false, machineId, this.restoreDetails.EndpointToRestore.CustomerId, JobOperationTypes.Restore, this.restoreDetails.BackupLocation);

            if (this.winAgentController != null)
            {
                // Unsubscribing stops the finished controller from calling ProgressUpdate on this
                // job.
                this.winAgentController.ProgressReport -= this.ProgressUpdate;
            }

            base.FinaliseOperations();
        }

        /// <summary>
        /// Trigger the win agent controllers abort mechanism
        /// </summary>
        protected override void OnAbort()
        {
            // Has no effect before MainOperations creates the controller; MainOperations then
            // checks the token itself before Run.
            this.winAgentController?.Abort();
        }
    }
}
