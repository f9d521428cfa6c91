/*
 * Drives a Hyper-V boot from backup. Start runs against a history manager and a store service and
 * returns strings. Restored streams are attached, and StartMerge returns a Stream. The caller can
 * then wait for or request power-off and clean up streams for a retry.
 */
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Store.Services.Contracts;
using System.Collections.Generic;
using System.IO;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Contracts.Interfaces.InstantBoot
{
    /// <summary>
    /// Being IDisposable, instances are expected to be disposed by their owner.
    /// </summary>
    public interface IHyperVBootFromBackupProvider : System.IDisposable
    {
        string[] Start(IBackupHistoryManager prov, string storeServiceAddress, ServiceAuthDetails serviceAuthDetails);
        void AttachRestoredStream(string path, List<BackupFile> restoreFileList, Dictionary<string, string> mappings, SortedList<string, string> substitutions);

        Stream StartMerge(string path, string originalPath);

        void WaitUntilPoweredOff();

        bool ShutdownVm();

        void CleanupRestoreStreamsForRetry();
        bool IsRetryable();
    }

}
