/*
 * Contract for a restore. It exposes the target VM id, the free space of the storage and directory
 * information. It provides steps to prepare the restore, write each device from a raw stream or
 * through a created restore stream with progress reports, read the restored VM id and finish.
 * PrepareRestore reports a NIC warning through its out flag.
 */
using System;
using System.IO;
using System.Threading;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Progressing;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Model.Pve;
using static Lannoto.Providers.Ssh.Shell;
using Lannoto.Store.Contracts.Interfaces;

namespace Lannoto.Providers.Proxmox.Contracts
{
    /// <summary>
    /// Technical definition of a restore operation
    /// </summary>
    public interface IRestoreOpera : IReleasable, IDisposable
    {
        long VmId { get; }
        long GetStorageFreeSpace();
        (string FullPath, StatDirectoryInfo ReportedStorageInfo) GetTempDirectoryInfo(CancellationToken cancellation);
        StatDirectoryInfo GetDirectoryInfo(string directoryName, CancellationToken cancellation);
        void PrepareRestore(out bool nicWarning);
        string GetRestoredVirtualMachineId();
        void RestoreDevice(string deviceName, Stream rawSourceSteam, IProgress<ActivityProgress<ProxmoxActivity>> progress, CancellationToken cancellation);
        void FinishRestore(CancellationToken cancellation);
        IConditionalLease<Stream> CreateRestoreStream(string deviceName, long deviceCapacity, IProgress<ActivityProgress<ProxmoxActivity>> progress, CancellationToken cancellation);
    }
}
