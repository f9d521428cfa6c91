using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Providers.Proxmox.Opera.Error
{
    /// <summary>
    /// Passes every call to the backup opera it wraps; a failure is first augmented by the opera's
    /// TransformError, then mapped to a ProxmoxException as a backup error.
    /// </summary>
    public sealed class ProxmoxBackupErrorMapOpera : Releasable, IBackupOpera
    {
        private readonly IBackupOpera _opera;
        private readonly ITraceSource _tracer;

        public ProxmoxBackupErrorMapOpera(IBackupOpera opera, ITraceSource tracer)
        {
            _opera = opera ?? throw new ArgumentNullException(nameof(opera));
            _tracer = tracer;
        }

        private T Map<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception e)
            {
                ProxmoxErrorMapper.MapAndThrow(ProxmoxOpera.OperaTypes.Backup, ExceptionDispatchInfo.Capture(_opera.TransformError(e)), _tracer);
                throw;
            }
        }

        private void Map(Action call)
        {
            Map<object>(() =>
            {
                call();
                return null;
            });
        }

        public IList<IVmDevice> QueryDevicesToBackup() => Map(_opera.QueryDevicesToBackup);

        public string VirtualMachineConfigContent => Map(() => _opera.VirtualMachineConfigContent);

        public DateTime BackupVersionTimeUtc => _opera.BackupVersionTimeUtc;

        public void PrepareForBackup(Guid sblInstallationStoreId, CancellationToken cancellation) =>
            Map(() => _opera.PrepareForBackup(sblInstallationStoreId, cancellation));

        public void StartHostBackup(string fleecingStorage, CancellationToken cancellation) =>
            Map(() => _opera.StartHostBackup(fleecingStorage, cancellation));

        public void FinishHostBackup(BaseResult operationResult) =>
            Map(() => _opera.FinishHostBackup(operationResult));

        public IReleasableLease<Stream> OpenBackupStream(IVmDevice device, Func<Stream> prevDriveStreamFactory, CancellationToken cancellation) =>
            Map(() => _opera.OpenBackupStream(device, prevDriveStreamFactory, cancellation));

        public VolumeInfo GetVolumeInfo(IVmDevice device, CancellationToken cancellation) =>
            Map(() => _opera.GetVolumeInfo(device, cancellation));

        public Exception TransformError(Exception ex) => _opera.TransformError(ex);

        public override void Release()
        {
            _opera.Release();
        }

        public override string ToString() => _opera.ToString();
    }
}
