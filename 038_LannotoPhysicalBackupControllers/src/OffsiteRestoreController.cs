/*
 * Runs a restore from an offsite server. MainOperations combines the request's backup location,
 * version, entity, decryption key and the server's address, ports and credentials into
 * OffsiteRestoreParameters. It opens a store on the backup location and passes both to an agent
 * controller from the WindowsAgent provider factory; that controller's Run result becomes
 * resultEntry. A virtual machine restore changes the controller type and adds the target host and
 * VM settings, while any other restore only sets a target location. MainOperations leaves the
 * agent controller and a combined server string in fields, which FinaliseOperations uses to record
 * an AOS offsite entry and remove the progress handler.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.Licensing;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Resources.Strings;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Threading;

namespace Lannoto.PhysicalBackup.Controllers
{
    /// <summary>
    /// Controller to handle offsite restore functionality.
    /// </summary>
    public class OffsiteRestoreController : BaseController
    {
        /// <summary>
        /// Request passed in by the caller; it supplies the backup location, version, key, entity,
        /// restore type and target settings.
        /// </summary>
        private readonly RestoreDetails restoreDetails;
        /// <summary>
        /// Server string built in MainOperations as address:controlPort:transmitPort:username and
        /// stored with the offsite entry in FinaliseOperations; it stays null if MainOperations
        /// never reached that step.
        /// </summary>
        private string aosServerAddress;
        /// <summary>
        /// Agent controller created in MainOperations; it is null until then, which is why
        /// FinaliseOperations and OnAbort check it before use.
        /// </summary>
        private IController winAgentController;

        /// <summary>
        /// Initializes a new instance of the OffsiteRestoreController class.
        /// </summary>
        public OffsiteRestoreController(Guid jobId, RestoreDetails restoreDetails, IResultStore resultStore,
            ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, CancellationToken cancellationToken) :
            base(jobId, resultStore, logger, updateProgressEvent, cancellationToken, JobOperationTypes.OffsiteRestore)
        {
            this.restoreDetails = restoreDetails;
        }

        /// <summary>
        /// Performs the pre-restore operations.
        /// </summary>
        protected override void PreOperations()
        {
            SendQueuedProgress();
            // The licence is checked before any store or controller is created. On failure the
            // error is logged and its JSON form is saved on resultEntry, so the stored result
            // carries the reason. The error is then thrown to end the job.
            if (!LicensingProvider.GetInstance().IsLicenseValid())
            {
                log.Error("Restore job could not start. License not valid.", this);
                LannotoError lannotoError = new LannotoError("APB_ERROR_RESTOREINVALIDLICENSE", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = lannotoError.ErrorInfo.ToJsonString();
                throw lannotoError;
            }
        }

        /// <summary>
        /// Performs the main restore operations.
        /// </summary>
        protected override void MainOperations()
        {
            WindowsAgent.Factory.Providers provider = GetWindowsAgentProviderFactory();
            BackupSettings backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
            var offsiteLocation = new WindowsAgentLocation(restoreDetails.BackupLocation);

            var restoreVersion = restoreDetails.RestoreVersion;

            // Key choice: a key given in the request wins; otherwise the configured backup key is
            // used only when the request is marked encrypted; otherwise there is none. For
            // example, IsEncrypted false with no request key leaves null, so no decryption key is
            // passed on.
            LannotoEncryptedString encryptionKey = restoreDetails.IsEncrypted ? backupSettings.EncryptionKey : null;

            if (!String.IsNullOrEmpty(restoreDetails.EncryptionKey))
            {
                encryptionKey = (LannotoEncryptedString)restoreDetails.EncryptionKey;
            }

            Lannoto.Common.Encryption.EncryptionKey actualEncryptionKey = null;
            // The encrypted value is cast to string before the check, so a null or empty key
            // leaves actualEncryptionKey null instead of calling CreateEncryptionKey.
            if (!String.IsNullOrEmpty((string)encryptionKey))
            {
                actualEncryptionKey = EncryptionHelpers.CreateEncryptionKey((string)encryptionKey);
            }

            OffsiteServerLocationDetails locationDetails = new OffsiteServerLocationDetails();
            // Server details are copied only when the backup location has a path; otherwise every
            // field keeps the value a new OffsiteServerLocationDetails starts with.
            if (!String.IsNullOrEmpty(restoreDetails.BackupLocation.Path))
            {
                locationDetails.ServerAddress = restoreDetails.BackupLocation.Path;
                locationDetails.TransmitPort = restoreDetails.BackupLocation.DataPort;
                locationDetails.ControlPort = restoreDetails.BackupLocation.ControlPort;
                locationDetails.Username = restoreDetails.BackupLocation.NetworkCredentials.Username;
                locationDetails.Password = restoreDetails.BackupLocation.NetworkCredentials.Password;
            }

            // For example, address host1, control port 5000, transmit port 5001 and user backup
            // give host1:5000:5001:backup. The transmit port becomes DataPort in AosServerDetails
            // below.
            aosServerAddress = locationDetails.ServerAddress + ":" +
                String.Format("{0}:", locationDetails.ControlPort) +
                String.Format("{0}:", locationDetails.TransmitPort) +
                locationDetails.Username;

            AosServerDetails aosServerDetails = new AosServerDetails
            {
                Username = locationDetails.Username,
                Password = (string)locationDetails.Password,
                DataPort = locationDetails.TransmitPort,
                ControlPort = locationDetails.ControlPort,
                ServerAddress = locationDetails.ServerAddress
            };

            var parameters = new OffsiteRestoreParameters
            {
                DecryptionKey = actualEncryptionKey,
                VersionTimestamp = restoreVersion,
                AosServerDetails = aosServerDetails,
                EntityDetails = restoreDetails.EntityDetails
            };

            // Default for non-VM restores; the VM branch below replaces it.
            var controllerType = WindowsAgent.Factory.Providers.ControllerType.OffsiteRestore;


            IStore agentStore;

            if (restoreDetails.RestoreType == RestoreType.VirtualMachine)
            {
                controllerType = WindowsAgent.Factory.Providers.ControllerType.OffsiteVmRestore;

                HostDetails hostSettings = restoreDetails.HostDetails;
                LoginCredentials hostCredentials = hostSettings.Credentials;


                // Host name and host address are both taken from the host's ServerAddress, and the
                // host password is cast to string here.
                parameters.RestoreToHost = new Host
                {
                    HostName = hostSettings.ServerAddress,
                    HostAddress = hostSettings.ServerAddress,
                    HostConnectionDetails = new HostConnectionDetails
                    {
                        Domain = hostCredentials.Domain,
                        Username = hostCredentials.Username,
                        Password = (string)hostCredentials.Password
                    }
                };


                VirtualMachineSettings vmSettings = restoreDetails.VirtualMachineSettings;
                parameters.RestoreVmName = vmSettings.Name;
                parameters.RestoreVmMemory = vmSettings.Ram;
                parameters.RestoreLocation = new WindowsAgentLocation(vmSettings.Location);
            }
            else
            {        
                // Non-VM restores read RestoreDrives.Location, so RestoreDrives must be set on
                // this path.
                parameters.RestoreLocation =  new WindowsAgentLocation(restoreDetails.RestoreDrives.Location);
            }

            // The store is opened on the backup location, with both Init flags false, before the
            // agent controller is built, because GetController takes the store as an argument.
            agentStore = provider.GetSblStoreProvider(offsiteLocation, log);
            agentStore.Init(false, false);

            winAgentController = provider.GetController(jobId, controllerType,
                parameters, agentStore, log, cancellationToken);

            // The same handler is removed again in FinaliseOperations.
            winAgentController.ProgressReport += ProgressUpdate;

            // If cancellation was requested before Run, Abort is called on the new controller
            // first; Run is still called and its result is kept.
            if (cancellationToken.IsCancellationRequested)
            {
                winAgentController.Abort();
            }
            // The controller's result replaces resultEntry, and FinaliseOperations writes that
            // object to the result store.
            resultEntry = winAgentController.Run();
       }

        /// <summary>
        /// Performs post-restore operations.
        /// </summary>
        protected override void PostOperations()
        {
        }

        /// <summary>
        /// Performs finalising operations to do with the result store.
        /// </summary>
        protected override void FinaliseOperations()
        {
            // The store is opened before the entry is added. The entry is recorded as an AOS
            // offsite copy with the server string from MainOperations and marked available.
            resultStore.Open();
            resultStore.AddOffsiteEntry(resultEntry, false, JobOperationTypes.OffsiteRestore,
                OffsiteCopy.AOS, aosServerAddress, UnavailableReason.Available);

            // Null if MainOperations did not reach GetController.
            if (winAgentController != null)
            {
                winAgentController.ProgressReport -= ProgressUpdate;
            }

            // Pending history is sent only when CmcClientProvider reports registration;
            // base.FinaliseOperations runs last in either case.
            if (Providers.CmcClient.CmcClientProvider.IsRegistered())
            {
                SendCmcUpdates();
            }
            base.FinaliseOperations();
        }

        /// <summary>
        /// Sends the pending operation history entries to CMC.
        /// </summary>
        private void SendCmcUpdates()
        {
            Providers.CmcClient.CmcClientProvider.GetInstance().Reporting.SendPendingOperationHistoryEntries();
        }

        /// <summary>
        /// Actions to disconnect and abort.
        /// </summary>
        protected override void OnAbort()
        {
            // The null-conditional call makes an abort before MainOperations creates the
            // controller do nothing.
            winAgentController?.Abort();
        }

    }
}
