/*
 * Finds which host in a cluster is running a given virtual machine and brings the configuration
 * database in line with what the hosts report. Live VM lists come from IHostEnvironmentProvider,
 * while stored hosts and VMs come from units of work opened on IConfig. When a VM turns up on
 * another host, its stored host ID and license key ID are rewritten and the summary provider is
 * told of the move. GetNodeWhereVmIsRunning resolves one VM, trying the stored host first, while
 * UpdateVmsOnCluster sweeps every connected host of a cluster. Units of work opened with true are
 * only read here, and those opened with false are the ones saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.HostManagement
{
    public class VirtualMachineLocatorProvider : IVirtualMachineLocatorProvider
    {
        private readonly IConfig config;
        private readonly IHostEnvironmentProvider hostEnvironmentProvider;
        private readonly IVirtualMachineSummaryProvider summaryProvider;
        private readonly ILogProvider logProvider;

        public VirtualMachineLocatorProvider(IConfig config, IHostEnvironmentProvider hostEnvironmentProvider, IVirtualMachineSummaryProvider summaryProvider, ILogProvider logProvider)
        {
            // A missing log provider is replaced by BlankLogProvider, so Log needs no null checks.
            // The other three dependencies are required and throw ArgumentNullException.
            this.logProvider = logProvider ?? new BlankLogProvider();

            if(config == null)
                throw new ArgumentNullException("config");
            this.config = config;

            if (hostEnvironmentProvider == null)
                throw new ArgumentNullException("hostEnvironmentProvider");
            this.hostEnvironmentProvider = hostEnvironmentProvider;

            if (summaryProvider == null)
                throw new ArgumentNullException("summaryProvider");
            this.summaryProvider = summaryProvider;
        }

        #region Implementation of IVirtualMachineLocatorProvider

        /// <summary>
        /// identifies node where the specified VM is running
        /// </summary>
        /// <param name="hostId">hostId is required so that the Host details can be picked from ConfigDB which in turn is used to to configure HyperVControl</param>
        /// <param name="virtualMachineSystemId">VM against which the function identfies where it is running</param>
        /// <returns>host details</returns>
        public HostBase GetNodeWhereVmIsRunning(string hostId, string virtualMachineSystemId, string virtualMachineDbId = null, bool updateConfig = true)
        {
            // getting the host details using the specified hostId
            // as hostId is required to configure HyperVControlProvider
            Host configHost;
            // The given host is tried first. If it reports the VM, it is returned with no database
            // writes.
            using (var uow = this.config.GetConfigUow(true))
            {
                configHost = uow.Hosts.GetHostDetailsOnly(hostId);
                Log(MethodBase.GetCurrentMethod().Name, "Retrieved Host from HostId: " + hostId + " from ConfigDB");
            }
            
            // checking whether the node running the VM is the one provided by calling function
            var vmList = this.hostEnvironmentProvider.GetVirtualMachines(configHost);
            foreach (var vm in vmList)
            {
                if (vm.VirtualMachineSystemId.Equals(virtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Host " + configHost.HostAddress + " found as the one running VM " + virtualMachineSystemId);
                    return configHost;
                }
            }

            // the specified node wasn't the one running the node
            // let's try looking for VM from all the available hosts in the cluster and update the Host details in the summary
            List<HostBase> nodeList;
            using (var uow = this.config.GetConfigUow(true))
            {
                // The cluster's other hosts are loaded, excluding the one already tried by a
                // case-insensitive ID comparison. Each is then asked for its VMs in list order,
                // and the first host that reports the VM wins.
                nodeList = uow.Hosts.GetHostDetailsOnlyByClusterId(configHost.ClusterId).Where(h => !h.ID.Equals(configHost.ID, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            

            foreach (var node in nodeList)
            {
                vmList = this.hostEnvironmentProvider.GetVirtualMachines(node);
                foreach (var vm in vmList)
                {
                    if (vm.VirtualMachineSystemId.Equals(virtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Host ID " + node.ID + ", IP: " + node.HostAddress + " found as the one running VM " + virtualMachineSystemId);
                        
                        // need this for policy backups where this function is used to fetch the node which has to be used to create checkpoint
                        // as the node in the config won't be the same sometimes, checkpoint creation fails
                        if (updateConfig && !string.IsNullOrEmpty(virtualMachineDbId))
                        {
                            // The move is recorded only when updateConfig is true and a database
                            // ID was given. In that case the host ID, license key ID and summary
                            // are all changed and saved in this one unit of work.
                            using (var uow = this.config.GetConfigUow(false))
                            {
                                uow.VirtualMachines.SetHostId(virtualMachineDbId, node.ID);
                                var vmIdentifier = uow.VirtualMachines.GetVMIdentifier(virtualMachineDbId);

                                // If the new node has a license key ID, or the VM has no license
                                // ID, the VM takes the node's key ID, which may be empty.
                                // Otherwise the VM's license is cleared unless it is an individual
                                // key, which stays with the VM. For example, a node without a key
                                // and a VM on a non-individual license give a null key ID.
                                if (!string.IsNullOrEmpty(node.LicenseKeyId) || string.IsNullOrEmpty(vmIdentifier.LicenseId))
                                {
                                    uow.VirtualMachines.UpdateLicenseKeyId(virtualMachineDbId, node.LicenseKeyId);
                                }
                                else
                                {
                                    var license = uow.Licenses.Get(vmIdentifier.LicenseId);
                                    if (license != null && license.Type != Vmb.SharedContracts.Data.Licensing.LicenseType.IndividualKey)
                                    {
                                        uow.VirtualMachines.UpdateLicenseKeyId(virtualMachineDbId, null);
                                    }
                                }

                                // The single pair maps the new node ID to the VM's database ID.
                                // GetUpdateData, given the same unit of work, turns it into the
                                // data the summary update takes.
                                var updateList = new List<KeyValuePair<string, string>>()
                                                    { new KeyValuePair<string, string>(node.ID, virtualMachineDbId) };
                                summaryProvider.UpdateHostDetailsAndVirtualMachineName(summaryProvider.GetUpdateData(updateList, uow), true);

                                uow.SaveChanges();
                            }
                        }

                        return node;
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Host which is running the VM: " + virtualMachineSystemId + " not found in the cluster");
            // Reached when no host in the cluster, including the stored one, reports the VM. The
            // message carries the code and the VM system ID after "|^|".
            throw new Exception("ALTERR_VIRTUALMACHINELOCATORPROVIDER_001|^|" + virtualMachineSystemId);
        }

        /// <summary>
        /// Writes a trace line labeled with the runtime type name and the given method name, and
        /// passes the exception only when one is supplied.
        /// </summary>
        private void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            else
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
        }

        /// <summary>
        /// Returns the database IDs of VMs whose stored host was changed. Hosts not in the
        /// Connected state are skipped. VMs that no connected host reports keep their stored host.
        /// </summary>
        public List<string> UpdateVmsOnCluster(string clusterId)
        {
            bool isDataUpdated = false;

            List<VirtualMachine> vmList;
            IEnumerable<HostBase> hostList;

            var updatedVms = new List<string>();

            using (var uow = config.GetConfigUow(true))
            {
                hostList = uow.Hosts.GetHostDetailsOnlyByClusterId(clusterId).ToList();
                vmList = uow.VirtualMachines.GetByClusterId(clusterId).ToList();
            }

            var configHostVms = new Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>>();

            foreach (var host in hostList)
            {
                if (host.HostAccessibiltyStatus == HostAccessibilityStatus.Connected)
                {
                    var hostVms = hostEnvironmentProvider.GetVirtualMachines(host); // VMs in WMI

                    using (var uow = config.GetConfigUow(false))
                    {
                        foreach (var vm in hostVms)
                        {
                            // Picks a stored VM with the same system ID, compared
                            // case-insensitively, whose stored host ID differs from this host.
                            // HostId uses ordinal, case-sensitive Equals.
                            var configVm = vmList.FirstOrDefault(f => f.VirtualMachineSystemId.Equals(vm.VirtualMachineSystemId, StringComparison.InvariantCultureIgnoreCase) && !f.HostId.Equals(host.ID)); // which VM's host has changed?

                            if (configVm != null)
                            {
                                isDataUpdated = true;
                                // Updating the in-memory copy stops this VM from matching again
                                // for the same host. For example, a VM stored on A and reported by
                                // B moves to B. If C also reports it later in the sweep, it moves
                                // again to C, and its ID is added to the result a second time.
                                configVm.HostId = host.ID;

                                uow.VirtualMachines.SetHostId(configVm.ID, host.ID);
                                var vmIdentifier = uow.VirtualMachines.GetVMIdentifier(configVm.ID);

                                // This is the same license rule as in GetNodeWhereVmIsRunning,
                                // applied with this host's license key ID.
                                if (!string.IsNullOrEmpty(host.LicenseKeyId) || string.IsNullOrEmpty(vmIdentifier.LicenseId))
                                {
                                    uow.VirtualMachines.UpdateLicenseKeyId(configVm.ID, host.LicenseKeyId);
                                }
                                else
                                {
                                    var license = uow.Licenses.Get(vmIdentifier.LicenseId);
                                    if (license != null && license.Type != Vmb.SharedContracts.Data.Licensing.LicenseType.IndividualKey)
                                    {
                                        uow.VirtualMachines.UpdateLicenseKeyId(configVm.ID, null);
                                    }
                                }

                                updatedVms.Add(configVm.ID);

                                if (configHostVms.ContainsKey(host))
                                {
                                    configHostVms[host].Add(configVm);
                                }
                                else
                                {
                                    configHostVms.Add(host, new List<IVirtualMachineDiscoveryIdentifier>() { configVm });
                                }
                            }
                        }

                        // isDataUpdated and configHostVms carry over from host to host. Once any
                        // VM has moved, each later connected host's pass sends the whole
                        // accumulated map to the summary provider again.
                        if (isDataUpdated)
                        {
                            summaryProvider.UpdateHostDetailsAndVirtualMachineName(configHostVms, true);
                        }
                        
                        // Each connected host gets its own write unit of work, which is saved even
                        // when nothing changed for that host.
                        uow.SaveChanges();
                    }
                }
            }

            return updatedVms;
        }

        #endregion Implementation of IVirtualMachineLocatorProvider
    }
}
