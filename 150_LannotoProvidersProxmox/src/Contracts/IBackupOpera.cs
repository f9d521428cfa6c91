/*
 * Contract for one VM backup. It lists the devices to back up and exposes the VM configuration
 * text and a timestamp for the backup. It covers the preparation, host-side start and finish
 * steps, and opens a stream for each device as a releasable lease. It is both IReleasable and
 * IDisposable, so whoever holds it must end it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.Utils;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Proxmox.Contracts
{
    public interface IBackupOpera: IReleasable, IDisposable
    {
        IList<IVmDevice> QueryDevicesToBackup();
        string VirtualMachineConfigContent { get; }

        /// <summary>
        /// Gets a sensible value to mark the backup creation
        /// </summary>
        DateTime BackupVersionTimeUtc { get; }

        /// <summary>
        /// Preforms backup specific tasks.
        /// </summary>
        void PrepareForBackup(Guid sblInstallationStoreId, CancellationToken cancellation);

        void StartHostBackup(string fleecingStorage, CancellationToken cancellation);
        void FinishHostBackup(Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult operationResult);
        IReleasableLease<Stream> OpenBackupStream(IVmDevice device, Func<Stream> prevDriveStreamFactory, CancellationToken cancellation);

        Opera.VolumeInfo GetVolumeInfo(IVmDevice device, CancellationToken cancellation);
        Exception TransformError(Exception ex);
    }
}
