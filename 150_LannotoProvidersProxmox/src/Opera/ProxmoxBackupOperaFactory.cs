/*
 * Checks the Proxmox host's version over a short SSH session and refuses hosts older than the
 * plugin opera's minimum. It then builds the backup operation: a plugin opera wrapped in an
 * error-mapping opera. The parsed version is passed on so the plugin opera can use it later.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Proxmox.Apis.PveshSupport;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Proxmox.Opera.Error;
using Lannoto.Providers.Ssh;
using Renci.SshNet;

namespace Lannoto.Providers.Proxmox.Opera
{
    public static class ProxmoxBackupOperaFactory
    {
        public static IBackupOpera CreateBackupOpera(
            ConnectionInfo sshConnectionInfo,
            string node,
            long vmId,
            DateTime? previousBackupTimestampUtc,
            bool allowIncremental,
            IProxmoxControllerOptions proxmoxOptions,
            CancellationToken cancellation,
            ITraceSource tracer)
        {
            // Cheap throwaway SSH session just to ask pvesh the version. Don't keep this session alive for the
            // duration of the backup operation: a long-idle session can silently drop between phases.
            System.Version parsedVersion;
            using (var cheapSshConnection = new SshSession(sshConnectionInfo, tracer))
            {
                var pvesh = new Pvesh(cheapSshConnection, null);
                // The caller's cancellation token is applied to the version query on top of the
                // usual sync command profile.
                PveVersion version = pvesh.GetVersion(SshCommandProfile.ReasonableSync with { Cancellation = cancellation });

                tracer.Trace($"Selecting opera for PVE {version.Version}");

                // System.Version needs two to four numeric parts, so a string like "8" or "8.1-4"
                // throws here.
                parsedVersion = new System.Version(version.Version);
                // System.Version counts missing parts, so "8.1" compares lower than "8.1.0".
                if (parsedVersion < ProxmoxBackupPluginOpera.MinSupportedHostVersion)
                {
                    throw new NotSupportedException($"PVE version {version.Version} is not supported");
                }
            }

            // The SSH session is already disposed here, so the opera gets the connection info
            // rather than a live session.
            return new ProxmoxBackupErrorMapOpera(
                new ProxmoxBackupPluginOpera(
                    sshConnectionInfo,
                    node,
                    vmId,
                    previousBackupTimestampUtc,
                    allowIncremental,
                    parsedVersion,
                    proxmoxOptions,
                    tracer),
                tracer);
        }
    }
}
