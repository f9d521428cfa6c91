/*
 * Exposes Proxmox host queries for metrics over SSH. It delegates each query to one
 * EnvironmentOpera built with Proxmox options, and Dispose releases that EnvironmentOpera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Ssh;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Renci.SshNet;

namespace Lannoto.Providers.Metrics.Contracts
{
    internal sealed class ProxmoxEnvironment : IProxmoxEnvironment
    {
        private readonly EnvironmentOpera _opera;

        public ProxmoxEnvironment(PasswordConnectionInfo sshConnectionInfo)
        {
            _opera = new EnvironmentOpera(sshConnectionInfo, OperaHelper.ProxmoxOptions);
        }

        public IEnumerable<(string node, string storage, string type)> GetStorageResources(HostBase host)
        {
            // The host is wrapped in a single-item list, and only storages that hold Images
            // content are requested.
            var storageResourcesPerHost = _opera.GetHostsDatastoreResources(new List<HostBase> { host }, StorageContentType.Images);

            var storageResources = storageResourcesPerHost[host];

            // Select is lazy, so the tuples are projected only when the caller enumerates them.
            return storageResources.Select(sr => (node: sr.Node, storage: sr.Storage, type: sr.Plugintype));
        }

        public int GetDistinctVmCountForStorage(string node, string storage)
        {
            // Each disk counts toward its VM only once: disks with Vmid 100, 100 and 101 give 2.
            return _opera.GetDisksContentFromStorage(node, storage).Select(s => s.Vmid).Distinct().Count();
        }

        public string GetReleaseVersion()
        {
            // The version query runs with the ReasonableSync command profile.
            return _opera.GetPveVersion(SshCommandProfile.ReasonableSync).Release;
        }

        public void Dispose()
        {
            _opera?.Dispose();
        }
    }
}
