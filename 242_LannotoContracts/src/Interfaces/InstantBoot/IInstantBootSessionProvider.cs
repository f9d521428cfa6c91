/*
 * Keeps instant boot sessions under the id that StartSession returns, and most members take that
 * id. A session collects virtual disk streams and restore streams, and tracks its status and the
 * restored VM's id and name. It also supports merge, shutdown, waiting for power-off, make-live,
 * discard and cleanup before a retry.
 */
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System.Collections.Generic;
using System.IO;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Contracts.Interfaces.InstantBoot
{
    public interface IInstantBootSessionProvider
    {
        /// <summary>
        /// remoteCallerAddress is optional, so callers without a remote address can omit it.
        /// </summary>
        string StartSession(InstantBootParameters instantBootParameters, SblStoreServiceDetails storeServiceDetails, string remoteCallerAddress = "");
        void StartVm(string sessionId);
        void AddVirtualDiskStream(string sessionId, Stream stream);
        void DisposeVirtualDiskStreams(string sessionId);
        /// <summary>
        /// key is a nullable int here and in MergeVm, unlike the int key of the Proxmox and VMware
        /// operations.
        /// </summary>
        void AttachRestoreStream(string sessionId, int? key, Stream stream, string path, List<BackupFile> restoreFileList, Dictionary<string, string> mappings, SortedList<string, string> substitutions);
        /// <summary>
        /// errorMessage defaults to null, so status updates that carry no error can leave it out.
        /// </summary>
        void SetStatus(string sessionId, InstantBootStatus status, ErrorMessage errorMessage = null);
        void SetRestoredVirtualMachineDetails(string sessionId, string vmSystemId, string vmName);

        Stream MergeVm(string sessionId, int? key, string path, string originalPath);
        bool ShutdownVm(string sessionId);
        void WaitForPowerOffVm(string sessionId);

        void MakeLiveVm(string sessionId);
        void DiscardVm(string sessionId);

        InstantBootSessionInfo GetSessionDetails(string sessionId);
        List<InstantBootSessionInfo> GetSessionsDetails();
        void EndSession(string sessionId);
        /// <summary>
        /// Takes candidate ports and returns an int array. Unlike most members, it needs no session
        /// id.
        /// </summary>
        int[] GetFreeIscsiTargetPorts(InstantBootParameters instantBootParameters, int[] ports);
        bool IsRetryable(string sessionId);
        void CleanupForRetry(string sessionId);
    }
}
