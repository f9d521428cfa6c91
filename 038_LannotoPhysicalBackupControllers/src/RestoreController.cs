/*
 * Runs a disk or virtual machine restore from the configured backup store. MainOperations builds
 * the decryption key, opens the store on the backup location and asks it which disks and volumes
 * the chosen version holds. GetDrivesToRestore then turns the requested volume names into disk
 * indexes plus volumes to leave out. These go into RestoreParameters for an agent controller from
 * the WindowsAgent provider factory, whose Run result becomes resultEntry. PreOperations refuses
 * to start without a valid licence. FinaliseOperations stores the result against the backup
 * location and unhooks progress, and OnAbort forwards to the agent controller once it exists.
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
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Common.Encryption;

namespace Lannoto.PhysicalBackup.Controllers
{
    /// <summary>
    /// Controller to handle restore functionality.
    /// </summary>
    public class RestoreController : BaseController
    {
        /// <summary>
        /// Set in MainOperations and null until then, so FinaliseOperations and OnAbort check it
        /// before use.
        /// </summary>
        private IController winAgentController;
        /// <summary>
        /// Request data: backup location, version, entity id, key, restore type, selected volumes
        /// and target settings.
        /// </summary>
        private readonly RestoreDetails restoreDetails;

        /// <summary>
        /// Initializes a new instance of the RestoreController class.
        /// </summary>
        public RestoreController(Guid jobId, RestoreDetails restoreDetails, IResultStore resultStore,
            ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, CancellationToken cancellationToken) :
            base(jobId, resultStore, logger, updateProgressEvent, cancellationToken, JobOperationTypes.Restore)
        {
            this.restoreDetails = restoreDetails;
        }

        /// <summary>
        /// Performs the pre-restore operations.
        /// </summary>
        protected override void PreOperations()
        {
            SendQueuedProgress();
            // Without a valid licence the job ends here. The error is logged and its JSON text is
            // put on resultEntry so the stored result shows why. The error is then thrown.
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

            // The request's own key takes precedence, and the configured key is the fallback only
            // for requests marked encrypted. With neither, actualEncryptionKey stays null.
            LannotoEncryptedString encryptionKey = restoreDetails.IsEncrypted ? backupSettings.EncryptionKey : null;

            if (!String.IsNullOrEmpty(restoreDetails.EncryptionKey))
            {
                encryptionKey = (LannotoEncryptedString)restoreDetails.EncryptionKey;
            }

            Lannoto.Common.Encryption.EncryptionKey actualEncryptionKey = null;
            // Cast to string so a null or empty encrypted value yields no key rather than a call
            // to CreateEncryptionKey.
            if (!String.IsNullOrEmpty((string)encryptionKey))
            {
                actualEncryptionKey = EncryptionHelpers.CreateEncryptionKey((string)encryptionKey);
            }

            IStore agentStore;

            agentStore = provider.GetSblStoreProvider(offsiteLocation, log);
            // The store must be open before GetVolumesAvailableForRestore is called; here both
            // Init flags are true, unlike the offsite restore.
            agentStore.Init(true, true);

            // EntityDetails must be a GUID string, because Guid.Parse throws FormatException
            // otherwise. The same decryption key later given to the controller is passed here.
            var availableDisks = agentStore.GetVolumesAvailableForRestore(Guid.Parse(restoreDetails.EntityDetails), restoreDetails.RestoreVersion, actualEncryptionKey);

            // A null RestoreDrives gives a null selection, which GetDrivesToRestore treats as
            // restoring every disk.
            Tuple<List<int>, List<string>> tupleDrives = GetDrivesToRestore(availableDisks, restoreDetails.RestoreDrives?.RestoreDrives);
            var drivesToRestore = tupleDrives.Item1;
            var excludedVolumes = tupleDrives.Item2;

            var parameters = new RestoreParameters
            {
                VersionTimestamp = restoreVersion,
                DecryptionKey = actualEncryptionKey,
                RealmId = Guid.Parse(restoreDetails.EntityDetails),
                DiskIndexes = drivesToRestore,
                ExcludedVolumes = excludedVolumes
            };

            var controllerType = WindowsAgent.Factory.Providers.ControllerType.RestoreDisk;
            // A VM restore changes the controller type and adds host and VM settings; the disk
            // indexes and excluded volumes stay in the parameters either way.
            if (restoreDetails.RestoreType == RestoreType.VirtualMachine)
            {
                controllerType = WindowsAgent.Factory.Providers.ControllerType.RestoreVm;

                HostDetails hostSettings = restoreDetails.HostDetails;
                LoginCredentials hostCredentials = hostSettings.Credentials;


                // Host name and host address both come from the host's ServerAddress.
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
                // Disk restores read RestoreDrives.Location, so RestoreDrives must be non-null on
                // this path.
                parameters.RestoreLocation =  new WindowsAgentLocation(restoreDetails.RestoreDrives.Location);
            }

            // The opened store is passed to the controller together with the parameters.
            winAgentController = provider.GetController(jobId, controllerType,
                parameters, agentStore, log, cancellationToken);

            winAgentController.ProgressReport += ProgressUpdate;

            // A cancellation seen before Run triggers Abort, but Run is still called and its
            // result is kept.
            if (cancellationToken.IsCancellationRequested)
            {
                winAgentController.Abort();
            }
            // FinaliseOperations saves whatever result entry Run returns.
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
            resultStore.Open();
            // The entry is recorded against the request's BackupLocation, where the offsite
            // restore uses a server string instead.
            resultStore.AddResultEntry(resultEntry, false, JobOperationTypes.Restore,
                restoreDetails.BackupLocation, UnavailableReason.Available);

            if (winAgentController != null)
            {
                winAgentController.ProgressReport -= ProgressUpdate;
            }

            // Pending history goes out only when CmcClientProvider is registered; the base
            // finalisation always runs last.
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
            // Does nothing if MainOperations has not created the controller yet.
            winAgentController?.Abort();
        }

        /// <summary>
        /// Maps the selected volume names to disk indexes and to the volumes to skip on those
        /// disks. For example, Disk 0 holding C: and D: and Disk 1 holding E:, with C: selected,
        /// yields indexes [0] and excludes [D:]; Disk 1 is neither restored nor listed. With a null
        /// or empty selection, every disk index is returned and nothing is excluded.
        /// </summary>
        private Tuple<List<int>, List<string>> GetDrivesToRestore(Dictionary<DiskResult, List<SavedVolumeDetails>> availableDisks, List<string> selectedVolumes)
        {
            List<int> drivesToRestore = new List<int>();
            List<string> excludedVolumes = new List<string>();

            foreach (var pair in availableDisks)
            {
                bool restoringDisk = false;
                // DiskIdentifier is read as "Disk n": removing "Disk " leaves n, so "Disk 3" gives
                // 3. Any other remaining text makes Convert.ToInt32 throw FormatException.
                int diskIndex = Convert.ToInt32(pair.Key.DiskIdentifier.Replace("Disk ", ""));
                if (selectedVolumes == null || selectedVolumes.Count == 0)
                {
                    drivesToRestore.Add(diskIndex);
                    restoringDisk = true;
                    continue;
                }

                var volumes = pair.Value;
                List<string> excludes = new List<string>();
                foreach (var volume in volumes)
                {
                    string volumeName = volume.VolumeName;
                    // Matching uses List.Contains on the exact name. A disk index is added once
                    // per matching volume, so two selected volumes on one disk add its index
                    // twice.
                    if (selectedVolumes.Contains(volumeName))
                    {
                        drivesToRestore.Add(diskIndex);
                        restoringDisk = true;
                    }
                    else
                    {
                        excludes.Add(volumeName);
                    }
                }

                // Unselected volumes are reported only for disks with at least one selected
                // volume; a disk with none contributes nothing.
                if (restoringDisk)
                {
                    excludedVolumes.AddRange(excludes);
                }
            }

            return Tuple.Create(drivesToRestore, excludedVolumes);
        }
    }
}
