/*
 * Checks plugin version compatibility, optionally by strict match, whether plugin storage exists
 * among a node's cluster resources, and ownership.
 */
using System;
using System.Collections.Generic;
using Lannoto.Providers.Proxmox.Model.Pve;

namespace Lannoto.Providers.Proxmox.Contracts
{
    public interface IPluginValidator
    {
        bool IsPluginCompatible(Version version, Version expectedVersion, bool strictMatch = false);

        bool IsPluginStorageAvailable(IEnumerable<ClusterResource> resources, string node);
        bool IsOwner(Guid managedById, Guid sblInstallationStoreId);
    }
}
