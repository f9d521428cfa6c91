/*
 * Proxmox boot-from-backup operations: start, attach and merge restored streams by integer key,
 * handle power-off, and clean up for a retry, disposed after use.
 */
using System.IO;

namespace Lannoto.Contracts.Interfaces.InstantBoot
{
    public interface IProxmoxBootFromBackupOpera : System.IDisposable
    {
        void Start();

        void AttachRestoredStream(int key, Stream stream);

        Stream StartMerge(int key);

        void WaitUntilPoweredOff();

        bool ShutdownVm();

        void CleanupRestoreStreamsForRetry();
        bool IsRetryable();
    }
}
