/*
 * Wraps the Proxmox queries that metrics need: a host's storage resources as node, storage and
 * type tuples, a distinct VM count per storage, and the release version. Implementations hold
 * resources and are disposable.
 */
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Metrics.Contracts
{
    internal interface IProxmoxEnvironment : IDisposable
    {
        IEnumerable<(string node, string storage, string type)> GetStorageResources(HostBase host);

        int GetDistinctVmCountForStorage(string node, string storage);

        string GetReleaseVersion();
    }
}
