/*
 * VMware counterpart of the Proxmox operations. WaitUntilPoweredOff also accepts an optional
 * keepAlive action, which defaults to null.
 */
using System;
using System.IO;

namespace Lannoto.Contracts.Interfaces.InstantBoot
{
    public interface IVmwareBootFromBackupProvider : IDisposable
    {
        void Start();

        void AttachRestoredStream(int key, Stream stream);

        Stream StartMerge(int key);

        void WaitUntilPoweredOff(Action keepAlive = null);

        bool ShutdownVm();

        void CleanupRestoreStreamsForRetry();

        bool IsRetryable();
    }
}
