/*
 * Proxmox settings: a default temporary base directory on the host and a PVE Version range from
 * PveMinVersion to PveMaxVersion.
 */
using System;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IProxmoxControllerOptions : IOptions
    {
        string DefaultHostTmpBaseDir { get; }
        Version PveMinVersion { get; }
        Version PveMaxVersion { get; }
    }
}
