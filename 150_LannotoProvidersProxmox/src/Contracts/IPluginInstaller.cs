/*
 * Installs or removes the plugin on a host for a given installation store id, with a cancellation
 * token.
 */
using System;
using System.Threading;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Proxmox.Contracts
{
    public interface IPluginInstaller
    {
        void InstallPlugin(HostBase host, Guid sblInstallationStoreId, CancellationToken cancellation);

        void UninstallPlugin(HostBase host, Guid sblInstallationStoreId, CancellationToken cancellation);
    }
}
