/*
 * Extends the base host metrics with Proxmox data fetched over an SSH password connection: a count
 * of VMs per storage plugin type, and the host's release string as its version. Each override
 * opens its own EnvironmentOpera session with the host's stored username and password, so building
 * one record creates two sessions. Failures in either override are logged and rethrown, so the
 * whole host detail fails instead of coming back partly filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Providers.Proxmox;
using Lannoto.Vmb.SharedContracts.Data.Config;
using MoreLinq;
using Renci.SshNet;

namespace Lannoto.Providers.Metrics
{
    internal class ProxmoxMetricHostDetailProvider : HostDetailProvider
    {
        
        public ProxmoxMetricHostDetailProvider(IConfig config,IVirtualMachineSummaryProvider vmSummaryProvider) : base(config,vmSummaryProvider)
        {
        
        }

        protected override MetricHostDetail GetPreprocessedHostDetail(HostBase host)
        {
            // Returns the Proxmox subclass so the per-storage-type counts travel with the common
            // host fields.
            var metricHostDetail = new ProxmoxMetricHostDetail();
            try
            {
                var vmsPerStorageType = new Dictionary<string, int>();
                // Assumes the host's credentials are a username and password; any other credential
                // type throws InvalidCastException, which is logged and rethrown.
                var credential = (UserAccountCredential) host.Credentials;
                var connectionInfo = new PasswordConnectionInfo(host.HostAddress, credential.Username,credential.Password);

                using (var proxmox = new EnvironmentOpera(connectionInfo, OperaHelper.ProxmoxOptions))
                {
                    var hostsDatastoreResources = proxmox.GetHostsDatastoreResources(new List<HostBase> {host});
                    // Resources are looked up by the same host object that was passed in the
                    // request list.
                    foreach (var storageResource in hostsDatastoreResources[host])
                    {
                        // DistinctBy on Vmid counts each VM once per storage; two disks of VM 100
                        // and one of VM 101 give a count of 2.
                        var disksContentFromStorage = proxmox.GetDisksContentFromStorage(storageResource.Node,storageResource.Storage).DistinctBy(s => s.Vmid).ToList();
                        if (disksContentFromStorage.Count > 0)
                        {
                            // Counts add up across storages with the same plugin type; two lvm
                            // storages holding 2 and 3 VMs give lvm = 5. Storages with no disks
                            // add no key.
                            vmsPerStorageType[storageResource.Plugintype] = vmsPerStorageType.TryGetValue(storageResource.Plugintype, out var currentCount)
                                ? currentCount + disksContentFromStorage.Count : disksContentFromStorage.Count;   
                        }
                    }
                }

                metricHostDetail.VmsPerStorageType = vmsPerStorageType;
            }
            catch (Exception e)
            {
                Tracer.Warn($"Could not get storage usage details",e);
                // Rethrows after logging so GetHostDetail fails rather than reporting an empty
                // storage breakdown.
                throw;
            }

            return metricHostDetail;
        }

        /// <summary>
        /// Reports the Proxmox release string instead of the base operating system type.
        /// </summary>
        protected override string GetHostVersion(HostBase host)
        {
            var credential = (UserAccountCredential) host.Credentials;
            var connectionInfo = new PasswordConnectionInfo(host.HostAddress, credential.Username, credential.Password);
            try
            {
                using (var proxmox = new EnvironmentOpera(connectionInfo,OperaHelper.ProxmoxOptions))
                {
                    var operatingSystemResource = proxmox.GetOperatingSystemResource();
                    return operatingSystemResource.Release;
                }
            }
            catch (Exception e)
            {
                Tracer.Warn($"Could not get host version",e);
                // Rethrown after logging; the caller receives the original exception.
                throw;
            }
        }
    }
}
