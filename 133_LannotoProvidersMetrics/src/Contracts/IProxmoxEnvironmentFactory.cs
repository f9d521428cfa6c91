/*
 * Declares the contract that builds a Proxmox environment for a given host.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Metrics.Contracts
{
    internal interface IProxmoxEnvironmentFactory
    {
        IProxmoxEnvironment Create(HostBase host);
    }
}
