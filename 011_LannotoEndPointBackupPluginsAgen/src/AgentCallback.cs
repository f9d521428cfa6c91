/*
 * Receives agent commands through IAgentCallback and hands each one straight to one of two
 * injected services. Settings updates and endpoint-id resets go to the endpoint agent controller.
 * Backup, restore, job, drive, directory, error-report and network-check requests go to the UI
 * functions provider, whose results are returned unchanged. Only the settings update is queued on
 * the thread pool; every other call runs on the caller's thread.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using LocationManagement = Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using DriveInfo = Lannoto.EndPointBackup.Contracts.Data.DriveInfo;

namespace Lannoto.EndPointBackup.Plugins.Agent.Main
{
    public class AgentCallback : IAgentCallback
    {
        private readonly IUIFunctionsAgent uiFunctionsProvider;
        private readonly IEndpointAgentController endpointAgentController;

        public AgentCallback(IEndpointAgentController endpointAgentController, IUIFunctionsAgent uiFunctionsProvider)
        {
            this.uiFunctionsProvider = uiFunctionsProvider;
            this.endpointAgentController = endpointAgentController;
        }

        public void UpdateSettings(FullEndpointSettings endpointSettings)
        {
            // The task is not awaited, so the caller returns before the settings are applied, and
            // any exception stays inside the discarded task instead of reaching the caller.
            Task.Run(() => endpointAgentController.UpdateSettings(endpointSettings));
        }

        public void StartBackup(bool manualBackup)
        {
            uiFunctionsProvider.StartBackup(manualBackup);
        }

        public void StopBackups()
        {
            uiFunctionsProvider.StopBackups();
        }

        public void ContinueBackups()
        {
            uiFunctionsProvider.ContinueBackups();
        }

        public void StartRestore(RestoreDetails restoreDetails)
        {
            uiFunctionsProvider.StartRestore(restoreDetails);
        }

        public void AbortJob(string jobId)
        {
            uiFunctionsProvider.AbortJob(jobId);
        }

        public List<DriveInfo> GetDriveInfo()
        {
            return uiFunctionsProvider.GetDriveList();
        }

        public List<DirectoryDetails> ListDirectory(string root, bool ignoreHiddenOrSystem)
        {
            return uiFunctionsProvider.ListDirectory(root, ignoreHiddenOrSystem);
        }

        public CreateNewFolderResult CreateDirectory(string path, string folderName)
        {
            return uiFunctionsProvider.CreateDirectory(path, folderName);
        }

        public void GenerateErrorReport(ErrorReportDetails errorReportDetails)
        {
            // The second argument is always null from this path.
            uiFunctionsProvider.GenerateErrorReport(errorReportDetails, null);
        }

        public LocationManagement.BackupLocationAvailablityStatus TestNetworkConnection(string networkPath, string networkDomain,
            string networkUsername, string networkPassword)
        {
            // No checks are done here; the availability status comes back exactly as the provider
            // reports it.
            return uiFunctionsProvider.VerifyNetworkBackupLocation(networkPath, networkDomain, networkUsername, networkPassword);
        }

        public void ResetEndpointId()
        {
            // Runs synchronously, unlike UpdateSettings, so the caller waits for the controller to
            // finish.
            endpointAgentController.ResetEndpointId();
        }
    }
}
