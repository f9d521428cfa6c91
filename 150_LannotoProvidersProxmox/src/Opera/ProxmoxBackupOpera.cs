using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Ssh;
using Renci.SshNet;

namespace Lannoto.Providers.Proxmox.Opera
{
    /// <summary>
    /// Backs up one VM of a node. PrepareForBackup checks that the VM is still there and stamps
    /// the backup's version time.
    /// </summary>
    public abstract class ProxmoxBackupOpera : ProxmoxOpera, IRenderableAsProperties
    {
        protected readonly string _node;
        protected readonly long _vmId;
        protected DateTime _backupVersionTimeUtc;

        protected ProxmoxBackupOpera(string node, long vmId, ConnectionInfo sshConnectionInfo,
                                     IProxmoxControllerOptions proxmoxOptions, ITraceSource tracer = null)
            : base(OperaTypes.Backup, sshConnectionInfo, proxmoxOptions, tracer)
        {
            _node = node;
            _vmId = vmId;
        }

        /// <summary>
        /// The time PrepareForBackup ran, in UTC; default until then.
        /// </summary>
        public DateTime BackupVersionTimeUtc => _backupVersionTimeUtc;

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props["Node"] = _node;
            props["VmId"] = _vmId;
            props["Host"] = ToString();
        }

        /// <summary>
        /// Throws VmNoFound when the cluster lists no such VM and VmMovedToAnotherNode when it
        /// sits on another node than the one given.
        /// </summary>
        public virtual void PrepareForBackup(Guid sblInstallationStoreId, CancellationToken cancellation)
        {
            SshCommandProfile sshProfile = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };

            ClusterResource vm = GetPveResources(sshProfile)
                .FirstOrDefault(r => r.Type == ClusterResource.TypeEnum.Qemu && r.Vmid == _vmId);

            if (vm is null)
            {
                Tracer.Error("VM not found", this);
                throw new ProxmoxException(ProxmoxException.Codes.VmNoFound);
            }

            if (_node != null && !string.Equals(vm.Node, _node, StringComparison.Ordinal))
            {
                Tracer.Error($"VM is on node {vm.Node}", this);
                throw new ProxmoxException(ProxmoxException.Codes.VmMovedToAnotherNode);
            }

            // The store names version files to the second, so the version is taken to the second.
            var now = DateTime.UtcNow;
            _backupVersionTimeUtc = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }
    }
}
