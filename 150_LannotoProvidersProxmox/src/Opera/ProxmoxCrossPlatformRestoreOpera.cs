/*
 * Cross-platform Proxmox restore: each included disk arrives as a raw stream and is uploaded over
 * SSH through dd into a file under _hostAppDir. FinishRestore then turns those files into a
 * bootable VM: it imports each file as an IDE disk on the target storage, rescans disks, and sets
 * fixed memory, balloon, boot order and CPU type. Every device must be restored before
 * FinishRestore is called, because the import walks _restoredDeviceNames as filled by
 * RestoreDeviceCore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Attributes;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Progressing;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Ssh;
using Renci.SshNet;

namespace Lannoto.Providers.Proxmox.Opera
{
    /// <inheritdoc />
    [TraceClass]
    public sealed class ProxmoxCrossPlatformRestoreOpera : ProxmoxRestoreOpera
    {
        public ProxmoxCrossPlatformRestoreOpera(
            ConnectionInfo sshConnectionInfo,
            string node,
            string vmName,
            System.Collections.Generic.IEnumerable<String> includedDisks,
            string storage,
            bool disableNic,
            IProxmoxControllerOptions proxmoxOptions,
            Action<string> OnDiskRestoreFailure,
            ITraceSource? tracer = null)
            : base(sshConnectionInfo, node, vmName, includedDisks, storage, disableNic, proxmoxOptions, OnDiskRestoreFailure, tracer)
        {
            Tracer.Banner("CrossPlatform Restore PVE", this, TraceLevel.Transition);

            Tracer.Info("Opera", new Dictionary<string, object>
            {
                ["Parameters"] = this
            }, this);
        }

        /// <summary>
        /// An empty disk list throws here; this restore needs at least one included disk.
        /// </summary>
        protected override void CheckIncludedDisks()
        {
            if (!_includedDisks!.Any())
            {
                Tracer.Error("Some disks are not configured", _includedDisks, this);
                throw new System.InvalidOperationException("Missing disk configuration");
            }
        }

        protected override void RestoreDeviceCore(
            string deviceName,
            Stream rawSourceStream,
            IProgress<ActivityProgress<ProxmoxActivity>> progress,
            CancellationToken cancellation)
        {
            // The upload target is a file in the host application directory named after the
            // device.
            var targetHostPath = PveUtil.CombineHostPaths(_hostAppDir, deviceName);

            using (var interactiveCmd = Ssh.StartInteractiveCommand(SshSession.QuoteCommand($"dd bs=16K of={{0}}", targetHostPath), SshCommandProfile.ReasonableInteractive with { Cancellation = cancellation }))
            {
                Tracer.Trace("Uploading to: " + targetHostPath, this);

                // dd's extended output (stderr) lines are traced and attached to the command as
                // free text, so its transfer statistics are kept.
                var broadcaster = new LineBroadcaster();
                broadcaster.Subscribe((line, _) =>
                {
                    Tracer.Verbose("Transfer: " + line, this);
                });
                broadcaster.Subscribe((line, _) => interactiveCmd.AddFreeText(line));
                var broadcastingTask = broadcaster.CreateBroadcastLinesTask(interactiveCmd.ExtendedOutputStream, cancellation);

                using (var inputStream = interactiveCmd.InputStream)
                {
                    var digestStatus = new ProxmoxActivity(ProxmoxActivity.Operations.RestoreUploadData, deviceName);
                    // The full stream length is passed as the size to copy; a short copy is caught
                    // by the check below.
                    long copiedBytes = CoreUtil.CopyStreamFast(rawSourceStream, inputStream, rawSourceStream.Length, digestStatus, progress, cancellation);

                    Tracer.Debug(FormattableString.Invariant($"Uploaded {copiedBytes} B ({copiedBytes.FormatBytesAsHumanReadable()})"), this);

                    if (copiedBytes != rawSourceStream.Length)
                    {
                        Tracer.Error("Uploaded size is not correct", new Dictionary<string, object>
                        {
                            ["Source size"] = rawSourceStream.Length,
                            ["Copied size"] = copiedBytes,
                        });
                        throw new InvalidOperationException("Uploaded size is not correct");
                    }

                    // Ensure end of feed
                    inputStream.Close();
                }

                // Has to wait till the "to-cli" is finished
                broadcastingTask.GetAwaiter().GetResult();
                // Completed successfully
                interactiveCmd.SetSuccessful();
                interactiveCmd.Release();
            }

            // A path is recorded only after a complete, successful upload, so failed devices are
            // never imported.
            _restoredDeviceNames.Add(targetHostPath);
        }
        /// <inheritdoc />
        public override void FinishRestore(CancellationToken cancellation)
        {
            ImportAndSetRestoredDisksToVm(cancellation);
            SetVmRamToDefualt(cancellation);
            FixBooting(cancellation);
            SetProcessor(cancellation);
        }

        private void ImportAndSetRestoredDisksToVm(CancellationToken cancellation)
        {
            // Import the restored disks into a VM
            try
            {
                // Requesting disks and having none restored is an error. An empty include list
                // with nothing restored passes through to the rescan.
                if (_includedDisks!.Count > 0 && _restoredDeviceNames.Count == 0)
                {
                    Tracer.Error($"No disks were restored successfully! Disk count: {_includedDisks.Count}", this);
                    throw new ProxmoxException(ProxmoxException.Codes.NoDisksRestored);
                }

                // Now import our restored disks
                int idIndex = 0;
                foreach (var restoredDiskPath in _restoredDeviceNames)
                {
                    // Create VM (--ideN restoredDisk)
                    var fullCommand = SshSession.QuoteCommand($"qm set {_vmId} --ide{idIndex++} {{0}}", $"{_storage}:0,import-from={restoredDiskPath}");
                    Ssh.ExecuteCommand(fullCommand, SshCommandProfile.ReasonableSync
                        with
                    {
                        CommandFlags = SshCommandFlags.ExitCode,
                        Cancellation = cancellation
                    });
                }

                Ssh.ExecuteCommand(FormattableString.Invariant($"qm disk rescan --vmid {_vmId}"), SshCommandProfile.ReasonableSync
                    with
                {
                    CommandFlags = SshCommandFlags.ExitCode,
                    Cancellation = cancellation
                });
            }
            catch (Exception e)
            {
                // MapAndThrow can turn the error into a provider-specific exception; if it
                // returns, the original exception is rethrown.
                MapAndThrow(ExceptionDispatchInfo.Capture(e));
                throw;
            }
        }
        /// <summary>
        /// Sets memory to size MiB (2024 by default) with a 512 MiB balloon minimum.
        /// </summary>
        private void SetVmRamToDefualt(CancellationToken cancellation, int size = 2024)
        {
            Ssh.ExecuteCommand($"qm set {_vmId} --memory {size} --balloon 512", SshCommandProfile.ReasonableSync
                with
            {
                CommandFlags = SshCommandFlags.ExitCode,
                Cancellation = cancellation
            });
        }
        /// <summary>
        /// Boots from ide0, the first restored disk imported above.
        /// </summary>
        private void FixBooting(CancellationToken cancellation)
        {
            Ssh.ExecuteCommand($"qm set {_vmId} --boot order=ide0", SshCommandProfile.ReasonableSync
               with
            {
                CommandFlags = SshCommandFlags.ExitCode,
                Cancellation = cancellation
            });
        }
        /// <summary>
        /// Sets the VM CPU model, x86-64-v2-AES by default.
        /// </summary>
        private void SetProcessor(CancellationToken cancellation, string cpuType = "x86-64-v2-AES")
        {
            Ssh.ExecuteCommand($"qm set {_vmId} --cpu {cpuType}", SshCommandProfile.ReasonableSync
               with
            {
                CommandFlags = SshCommandFlags.ExitCode,
                Cancellation = cancellation
            });
        }
    }
}
