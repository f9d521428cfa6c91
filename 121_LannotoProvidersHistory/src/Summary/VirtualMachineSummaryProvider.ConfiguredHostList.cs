/*
 * For each configured host, fetches the list of VMs that are live on the host right now, then
 * brings the configuration store into line with it. VMware hosts are queried once per cluster and
 * the result is shared by the hosts in that cluster. Hyper-V hosts are queried through the Hyper-V
 * environment provider, and Proxmox hosts over an SSH password connection. Every live VM is added
 * to the caller's discoveredVms set for its cluster and upserted as unconfigured. New VMs are then
 * configured, either through the auto-configuration filter or, when auto-configuration is off,
 * from the full live list. Existing records whose host or name has changed are updated, the
 * changes are pushed to the summary updaters, and each host's first failure is stored in
 * hostErrors under its ID.
 */
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.History.Summary.Helpers;
using Lannoto.Providers.Proxmox;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using HostBase = Lannoto.Vmb.SharedContracts.Data.Config.HostBase;
using Newtonsoft.Json;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using IHost = Lannoto.Vmb.SharedContracts.Data.Config.IHost;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;

namespace Lannoto.Providers.History.Summary
{
    /// <summary>
    /// Virtual machine summary provider.
    /// </summary>
    public partial class VirtualMachineSummaryProvider : VirtualMachineSummaryProviderBase, IVirtualMachineSummaryProvider
    {
        /// <summary>
        /// Handle Overall configued list. Configured may contain more vms than discovered (in the case of removed hosts or VMs)
        /// </summary>
        /// <param name="hosts"></param>
        /// <param name="hostErrors"></param>
        /// <param name="updateVmNamesInConfig"></param>
        /// <param name="discoveredVms"></param>
        /// <param name="configuredHostList"></param>
        /// <param name="newConfiguredVirtualMachines"></param>
        private void ConfiguredHostList(List<HostBase> hosts,
            SortedList<string, ErrorMessage> hostErrors,
            bool updateVmNamesInConfig,
            Dictionary<string, HashSet<string>> discoveredVms,
            Dictionary<string, HostBase> configuredHostList,
            Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> newConfiguredVirtualMachines)
        {
            // Read once before the loop and shared by every host. When no primary default pool
            // exists, this stays null and the step that configures new VMs is skipped for all
            // hosts.
            BackupLocationPool defaultBackupLocationPool;
            LicenseDetails license;

            // Declared outside the loop but read again from Globals for each host, so the latest
            // stored setting applies to every host processed after it.
            bool isAutoConfigEnabled = false;

            // Hosts can have more than 1 host (as they can be part of the same cluster).

            var liveEnvQueriesByCluster =
                            new Dictionary<string, Dictionary<string, List<VirtualMachine>>>();
            // get the default backup location, so new virtual machines can be associated with it
            using (var configUow = this.config.GetConfigUow(readonlyMode: false))
            {
                // The ID of this pool is given to VMs that ConfigureNewVirtualMachines creates.
                defaultBackupLocationPool = configUow.BackupLocationPools.GetDefault(isPrimary: true);

                // Only a non-deleted subscription license flagged as DefaultLicense qualifies.
                // FirstOrDefault yields null when none matches, and that null is passed on
                // unchanged to ConfigureNewVirtualMachines.
                license =
                    configUow.Licenses.GetDefault(includeDeleted: false).Where(
                            l => l.Type == LicenseType.Subscription && l.DefaultLicense)
                        .FirstOrDefault();
            }

            // Each host is handled inside its own try/catch, so a failure on one host is recorded
            // and the loop moves on. Per host, the order is: query the hypervisor, upsert
            // unconfigured records, configure new VMs, reconcile existing records, then push the
            // summary updates.
            foreach (var configuredHost in configuredHostList.Values)
            {
                // Times only this host; the elapsed time is traced at the bottom of the loop,
                // after any error has been recorded.
                Stopwatch singleHostWatch = Stopwatch.StartNew();
                // Keyed case-insensitively and filled by ConfigureNewVirtualMachines. After the
                // try/catch it is handed to the caller's newConfiguredVirtualMachines under this
                // host, even if a later step for the host threw.
                Dictionary<string, IVirtualMachineDiscoveryIdentifier> newConfiguredVmInThisCluster =
                    new Dictionary<string, IVirtualMachineDiscoveryIdentifier>(
                        StringComparer.OrdinalIgnoreCase);

                try
                {
                    // A null entry is turned into an exception with a fixed error code, which
                    // routes it into the catch block like any other failure.
                    if (configuredHost == null)
                    {
                        // throw exception for good measure. No host loaded from configuration
                        throw new Exception("ALTERR_HISTORYPROVIDER_017");
                    }

                    // Creates the cluster's set up front so the indexer used further down cannot
                    // miss. The caller also gets an empty set for a cluster whose hosts reported
                    // no VMs.
                    if (!discoveredVms.ContainsKey(configuredHost.ClusterId))
                    {
                        discoveredVms.Add(configuredHost.ClusterId, new HashSet<string>());
                    }

                    IHostEnvironmentProvider environment;
                    List<VirtualMachine> hostVirtualMachines = new List<VirtualMachine>();

                    // Picks the query path by hypervisor type. Any other type throws and ends up
                    // in hostErrors.
                    switch (configuredHost.HostType)
                    {
                        // For VMware, the query made for the cluster returns VMs for all of its
                        // hosts, keyed by host name.
                        case HostType.VmWare:
                            environment = this.vmwareEnvironmentProvider;
                            this.logProvider.Trace(
                                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                                        "Connect to live server to get VM List");
                            // The live query runs once per cluster ID within this call. Example:
                            // hosts A and B both on cluster C1 lead to one GetHostsVirtualMachines
                            // call; A reads the "A" entry and B reads the "B" entry from the
                            // cached result.
                            if (!liveEnvQueriesByCluster.ContainsKey(configuredHost.ClusterId))
                            {
                                liveEnvQueriesByCluster.Add(configuredHost.ClusterId, environment.GetHostsVirtualMachines(configuredHost));
                            }
                            // If the cluster result has no entry for this host name, the list
                            // stays empty and the host reports no VMs instead of failing.
                            if (liveEnvQueriesByCluster[configuredHost.ClusterId].ContainsKey(configuredHost.HostName))
                            {
                                // VMs whose names end with " [Restoring]" are left out, so they
                                // are neither discovered nor reconciled.
                                hostVirtualMachines = liveEnvQueriesByCluster[configuredHost.ClusterId][configuredHost.HostName]
                                .Where(vm => !vm.VirtualMachineName.EndsWith(" [Restoring]")).ToList();
                            }
                            break;

                        // Hyper-V hosts are queried one at a time; nothing is cached per cluster.
                        case HostType.HyperV:
                            environment = this.hyperVEnvironmentProvider;
                            // The port is the first configured port formatted with the invariant
                            // culture, or an empty string when no ports are configured.
                            string port = string.Empty;
                            if (configuredHost.HostPorts != null && configuredHost.HostPorts.Any())
                            {
                                port = configuredHost.HostPorts.FirstOrDefault().ToString(CultureInfo.InvariantCulture);
                            }

                            this.logProvider.Trace(
                                       System.Reflection.MethodBase.GetCurrentMethod().Name,
                                       "Connect to live server to get VM List: Host Id: "
                                       + configuredHost.HostAddress + " Managed Id: "
                                       + configuredHost.ManagedByBackupAgentId);

                            // The managed-by-backup-agent ID and the authentication token are
                            // passed through along with the address and credentials.
                            Host host = environment.GetHost(
                                    configuredHost.HostAddress,
                                    port,
                                    configuredHost.Credentials,
                                    configuredHost.AuthenticationToken,
                                     configuredHost.ManagedByBackupAgentId);
                            // Copies the returned host's VMs into the working list.
                            hostVirtualMachines.AddRange(host.VirtualMachines);
                            break;
                        case HostType.Proxmox:
                            // The credentials must be a UserAccountCredential. Any other type
                            // throws InvalidCastException, which is recorded as this host's error.
                            var credential = (UserAccountCredential)configuredHost.Credentials;
                            // Builds an SSH.NET password connection from the host address, the
                            // first configured port and the username and password.
                            var connInfo = new PasswordConnectionInfo(
                            configuredHost.HostAddress, configuredHost.HostPorts.FirstOrDefault(),
                                credential.Username,
                                credential.Password);

                            // A new EnvironmentOpera is created and disposed for each Proxmox
                            // host, so every Proxmox host gets its own connection.
                            using (var environmentOpera = new EnvironmentOpera(connInfo, OperaHelper.ProxmoxOptions))
                            {
                                hostVirtualMachines.AddRange(environmentOpera.GetHostVirtualMachines(configuredHost));
                            }
                            break;
                        // Host types other than VMware, Hyper-V and Proxmox end here.
                        default:
                            throw new Exception("ALTERR_HISTORYPROVIDER_018");
                    }

                    // Guard that turns a null list into an exception whose message carries the
                    // host ID.
                    if (hostVirtualMachines == null)
                    {
                        throw new Exception("ALTERR_VMW_STUB_" + configuredHost?.ID);
                    }

                    // The trace lists each live VM as its system ID and name joined by "¦", with
                    // the VMs separated by commas.
                    this.logProvider.Trace(
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Got LIVE host " + configuredHost.ID + " - " + configuredHost.HostAddress + " on Cluster " + configuredHost.ClusterId + " with Virtual Machines: " +
                        StringUtilities.Join(",", hostVirtualMachines.Select(x => x.VirtualMachineSystemId + "¦" + x.VirtualMachineName)));

                    // Collects the records that moved to this host or were renamed. The collection
                    // is handed to UpdateHostDetailsAndVirtualMachineName once the VM loop ends,
                    // even when it is empty.
                    Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> configuredVirtualMachines =
                        new Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>>();

                    // Set when new VMs are configured or when a record moves or is renamed. It
                    // controls the license sync and the first-configure summary calls.
                    bool hostChanged = false;

                    Dictionary<string, List<VirtualMachineDiscoveryIdentifier>> configuredVmInThisCluster;
                    using (IConfigUow configUow = this.config.GetConfigUow(readonlyMode: false))
                    {
                        // Takes the ID of every host in the hosts argument, without filtering by
                        // this host's ClusterId.
                        var hostsOnCluster =
                            hosts.Select(hostInCluster => hostInCluster.ID).ToList();

                        // Get the virtual machines associated with this host or any other host on the same cluster
                        configuredVmInThisCluster = configUow.VirtualMachines.GetVirtualMachineIdentifier(hostsOnCluster, null, false);
                    }

                    // Both values are passed by ref to ConfigureNewVirtualMachines. A non-empty
                    // subscription license ID afterwards triggers the license sync event.
                    string subLicenseIdOfVM = string.Empty;
                    int count = 0;
                    Contracts.Data.Config.Global AutoConfigSettingProperty = null;

                    List<VirtualMachine> newlyConfiguredVMs = new List<VirtualMachine>();

                    // The auto-configuration values are read only when the feature is enabled;
                    // otherwise AutoConfigSettingProperty stays null.
                    using (IConfigUow configUow = this.config.GetConfigUow(readonlyMode: false))
                    {
                        isAutoConfigEnabled = configUow.Globals.GetState(Globals.AutoConfigurationEnabled);
                        if (isAutoConfigEnabled)
                        {
                            AutoConfigSettingProperty = configUow.Globals.Get(Globals.AutoConfigurationValues);
                        }
                    }

                    // Get all existing virtual machine summaries
                    if (isAutoConfigEnabled)
                    {
                        // A live VM counts as new only if it matches neither an existing summary
                        // nor an unconfigured record on both system ID and cluster ID.
                        var alreadyExistingMachines = Get(false).ToList();
                        // This has to run before UpsertUnconfigured for this host. If it ran
                        // after, every live VM would already be unconfigured and the new list
                        // would always come out empty.
                        var alreadyExistingUnconfigured = GetUnconfigured().ToList();

                        // Example: live VMs v1, v2 and v3; a summary exists for v1 on this cluster
                        // and an unconfigured record exists for v2, so only v3 is kept. A summary
                        // for v1 on a different cluster would not exclude it.
                        newlyConfiguredVMs =
                            hostVirtualMachines.Where(
                                vm =>
                                    !alreadyExistingMachines.Any(
                                        o =>
                                            o.VirtualMachineSystemId == vm.VirtualMachineSystemId
                                            && o.ClusterId == configuredHost.ClusterId)).ToList();

                        // Second pass over the remaining VMs, this time removing any that already
                        // have an unconfigured record on this cluster.
                        newlyConfiguredVMs =
                            newlyConfiguredVMs.Where(
                                vm =>
                                    !alreadyExistingUnconfigured.Any(
                                        o =>
                                            o.VirtualMachineSystemId == vm.VirtualMachineSystemId
                                            && o.ClusterId == configuredHost.ClusterId)).ToList();
                    }

                    // If new machines are discvered which were not configured earlier and we have autoconfig on.
                    if (isAutoConfigEnabled && newlyConfiguredVMs.Count > 0 && AutoConfigSettingProperty != null)
                    {
                        // The stored auto-configuration settings are JSON and are deserialized
                        // into a brief settings object. FilterOutAutoConfigVms then narrows the
                        // new list. If the global value is missing, the list goes on unfiltered.
                        AutoConfigurationSettingsBrief autoConfigValues = JsonConvert.DeserializeObject<AutoConfigurationSettingsBrief>(AutoConfigSettingProperty.Value);
                        newlyConfiguredVMs = FilterOutAutoConfigVms(newlyConfiguredVMs, autoConfigValues);
                    }

                    //This is really to log the fact that we have found a host, it's fairly innocuous, so we are just reporting hypervisor type / guid / name
                    UpsertUnconfigured(hostVirtualMachines.Select(
                        liveVirtualMachine => new UnconfiguredVirtualMachine()
                        {
                            ClusterId = configuredHost.ClusterId,
                            HostAddress = configuredHost.HostAddress,
                            HostId = configuredHost.ID,
                            HostType = configuredHost.HostType,
                            HostName = configuredHost.HostName,
                            HostLabel = configuredHost.HostLabel,
                            HostRemoved = configuredHost.Removed,
                            VirtualMachineSystemId = liveVirtualMachine.VirtualMachineSystemId,
                            VirtualMachineType = liveVirtualMachine.VirtualMachineType,
                            VirtualMachineName = liveVirtualMachine.VirtualMachineName
                        }));

                    // By this point every live VM has already been upserted as unconfigured.
                    // Without a default pool, no VMs are configured for this host.
                    if (defaultBackupLocationPool != null)
                    {
                        // True as soon as any Local-type location in the pool reports a connected
                        // host with a non-empty ID. Such locations are cast to
                        // LocalBackupLocation.
                        var primaryLocationIsLocal = false;
                        // Only locations whose type is Local are checked, and the loop breaks at
                        // the first one that reports a connected host.
                        foreach (var backupLocation in defaultBackupLocationPool.BackupLocations.Where(x => x.LocationType == LocationType.Local)
                        )
                        {
                            if (!string.IsNullOrEmpty(((LocalBackupLocation)backupLocation).ConnectedToHost?.ID))
                            {
                                primaryLocationIsLocal = true;
                                break;
                            }
                        }

                        // Auto-configuration path: runs only when there are new VMs after
                        // filtering. If auto-configuration is on but nothing new was found,
                        // neither this branch nor the else branch runs.
                        if (defaultBackupLocationPool != null && isAutoConfigEnabled && newlyConfiguredVMs != null && newlyConfiguredVMs.Count > 0)
                        {
                            // Create vm before this vm is found in the config. If the config had these vm's then this section wont be executed
                            if (!primaryLocationIsLocal || configuredHost.HostType != HostType.VmWare)
                            {
                                // Creation is skipped only when the host is VMware and the pool
                                // has a connected local location. Example: a Hyper-V host with a
                                // local primary location still creates its VMs. The trailing true
                                // lets ConfigureNewVirtualMachines treat creation as allowed.
                                ConfigureNewVirtualMachines(license, configuredHost, newConfiguredVmInThisCluster, newlyConfiguredVMs, ref count, ref subLicenseIdOfVM, configuredVmInThisCluster, defaultBackupLocationPool?.ID, true);
                                hostChanged = true;
                            }

                            // The notification is still raised with the new VMs' system IDs even
                            // when creation was skipped above for a VMware host with a local
                            // location.
                            List<string> newlyConfiguredVmSystemIds = new List<string>();
                            newlyConfiguredVmSystemIds.AddRange(newlyConfiguredVMs.Select(x => x.VirtualMachineSystemId));
                            // Update MSP & Push Notification to app.
                            if (newlyConfiguredVmSystemIds != null && newlyConfiguredVmSystemIds.Count > 0)
                            {
                                // Listeners receive the new system IDs along with this host's ID.
                                AutoConfigUpdate?.Invoke(this, new DataTransferAutoConfigEventArgs(newlyConfiguredVmSystemIds, configuredHost.ID));
                            }
                        }
                        else if (!isAutoConfigEnabled)
                        {
                            // This will do the whole hostVirtualMachines loop, but with mspAllowsVMBCreation set to false here
                            if (!primaryLocationIsLocal || configuredHost.HostType != HostType.VmWare)
                            {
                                // create vm with mspAllowsVMBCreation set to false, no MSP call is done.
                                ConfigureNewVirtualMachines(license, configuredHost, newConfiguredVmInThisCluster, hostVirtualMachines, ref count, ref subLicenseIdOfVM, configuredVmInThisCluster, defaultBackupLocationPool?.ID, false);
                                // Auto-configuration is off, so the whole live list is passed with
                                // false. Existing configured records are handed over as well.
                                hostChanged = true;
                            }
                        }
                    }

                    // go through all the virtual machines found on the live environment
                    // for each machine - see if it's already configured on the cluster
                    // if it is, see if it was configured on another node
                    // we need to see if we need to change the node if the VM has been migrated between nodes
                    foreach (var virtualMachine in hostVirtualMachines)
                    {
                        // Reset for each live VM. It becomes true when a record is moved or
                        // renamed, and that decides whether the record is added to
                        // configuredVirtualMachines.
                        bool machineMoved = false;

                        this.logProvider.Trace(
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            "Discovered ClusterID: " + configuredHost.ClusterId +
                            ", HostId: " + configuredHost.ID +
                            ", VmSystemId: " + virtualMachine.VirtualMachineSystemId);

                        // Every live VM's system ID is recorded for the cluster, whether or not it
                        // is configured. The HashSet keeps each ID once.
                        if (!discoveredVms[configuredHost.ClusterId].Contains(virtualMachine.VirtualMachineSystemId))
                        {
                            discoveredVms[configuredHost.ClusterId].Add(virtualMachine.VirtualMachineSystemId);
                        }

                        // Only VMs that already have a configuration record in the lookup are
                        // reconciled; VMs without one skip the rest of the loop body.
                        if (configuredVmInThisCluster.ContainsKey(virtualMachine.VirtualMachineSystemId))
                        {
                            this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "In Configured Option");

                            // Duplicate records for one system ID are only traced. Each of them is
                            // still processed by the loop below.
                            if (configuredVmInThisCluster[virtualMachine.VirtualMachineSystemId].Count > 1)
                            {
                                this.logProvider.Trace(
                                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                                    "Multiple configured VMs with same system ID on the same cluster have been found.  This should not have happened. ClusterId: " +
                                    configuredHost.ClusterId + ", VmGuid: " + virtualMachine.VirtualMachineSystemId);
                            }

                            // One unit of work is used per live VM, and SaveChanges is called once
                            // after all of that VM's records have been processed.
                            using (IConfigUow configUow = this.config.GetConfigUow(readonlyMode: true))
                            {
                                // For each record with this system ID, the host ID is compared
                                // case-insensitively. A different host means the VM is now found
                                // on this host, so its record is moved here.
                                foreach (VirtualMachineDiscoveryIdentifier vmDiscoveryRecord in configuredVmInThisCluster[virtualMachine.VirtualMachineSystemId])
                                {
                                    //There is an issue here, although the vm was found on certain host, host may already have taken a new name. The update vm name will stall/not update if the new vm name is found in the DB. Verify using the vm id and see if the same VM has same or new name
                                    if (!vmDiscoveryRecord.HostId.Equals(configuredHost.ID, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Machine has moved! Update the DB with this info
                                        this.logProvider.Trace(
                                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                                            "Moving VM between nodes in cluster. oldHostId:" + configuredHost.ID + ", newHostId:" +
                                            vmDiscoveryRecord.HostId + ", virtualMachineSystemId:" +
                                            vmDiscoveryRecord.VirtualMachineSystemId);
                                        // Marking hostChanged here later allows the license sync
                                        // and the summary updates to run for this VM.
                                        hostChanged = true;
                                        machineMoved = true;

                                        //Moving the VM to another host
                                        configUow.VirtualMachines.SetHostId(vmDiscoveryRecord.ID, configuredHost.ID);

                                        // if we don't have licence key for the current host but we have it for the old one try to reset the vm key id
                                        if (!string.IsNullOrEmpty(configuredHost.LicenseKeyId) || string.IsNullOrEmpty(vmDiscoveryRecord.LicenseId))
                                        {
                                            // If this host has a license key, or the VM had none,
                                            // the VM takes the host's key, which may itself be
                                            // empty. Otherwise the VM's existing license is looked
                                            // up. Example: host with no key and VM on a perpetual
                                            // key leads to the key being cleared; VM on a
                                            // subscription key leads to the key being kept.
                                            configUow.VirtualMachines.UpdateLicenseKeyId(vmDiscoveryRecord.ID, configuredHost.LicenseKeyId);
                                        }
                                        else
                                        {
                                            // resetting the key id if it's not subscription
                                            var vmLicense = configUow.Licenses.Get(vmDiscoveryRecord.LicenseId, false);
                                            // A license that can no longer be found leaves the
                                            // VM's key unchanged.
                                            if (vmLicense != null && vmLicense.Type != LicenseType.Subscription)
                                            {
                                                configUow.VirtualMachines.UpdateLicenseKeyId(vmDiscoveryRecord.ID, null);
                                            }
                                        }

                                        this.logProvider.Trace(
                                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                                            "FLAGGING UPSERT IN SUMMARY. VM " +
                                            vmDiscoveryRecord.VirtualMachineSystemId + " HAS MOVED. OLD HOST " +
                                            vmDiscoveryRecord.HostId +
                                            " - NEW HOST " + configuredHost.ID);
                                    }

                                    // if VM has been renamed
                                    // BUT still on the same host....
                                    if (updateVmNamesInConfig &&
                                        (!vmDiscoveryRecord.VirtualMachineName.Equals(virtualMachine.VirtualMachineName)))
                                    {
                                        //Renaming VM
                                        this.logProvider.Trace(
                                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                                            "Renaming VM. oldName:" + vmDiscoveryRecord.VirtualMachineName + ", newName:" +
                                            virtualMachine.VirtualMachineName +
                                            ", virtualMachineSystemId:" + vmDiscoveryRecord.VirtualMachineSystemId);
                                        // Rename handling runs only when updateVmNamesInConfig is
                                        // true. The names are compared with a case-sensitive
                                        // ordinal Equals, so a change in letter case alone also
                                        // counts as a rename.
                                        hostChanged = true;
                                        machineMoved = true;

                                        // Writes the live name into the stored configuration for
                                        // this record.
                                        configUow.VirtualMachines.UpdateVirtualMachineName(
                                            vmDiscoveryRecord.ID, virtualMachine.VirtualMachineName);

                                        this.logProvider.Trace(
                                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                                            "FLAGGING UPSERT IN SUMMARY. VM " +
                                            vmDiscoveryRecord.VirtualMachineSystemId + " HAS BEEN RENAMED. OLD NAME " +
                                            vmDiscoveryRecord.VirtualMachineName +
                                            " - NEW NAME " + virtualMachine.VirtualMachineName);

                                        // Updates the in-memory record too, so the entry added to
                                        // configuredVirtualMachines below carries the new name.
                                        vmDiscoveryRecord.VirtualMachineName = virtualMachine.VirtualMachineName;
                                    }

                                    // Adds the record under this host, creating the host's list
                                    // the first time a record is added.
                                    if (machineMoved)
                                    {
                                        if (!configuredVirtualMachines.ContainsKey(configuredHost))
                                        {
                                            configuredVirtualMachines.Add(configuredHost, new List<IVirtualMachineDiscoveryIdentifier>());
                                        }

                                        configuredVirtualMachines[configuredHost]
                                            .Add(vmDiscoveryRecord);
                                    }
                                }

                                // Persists the host moves, license key changes and renames made
                                // for this VM's records.
                                configUow.SaveChanges();
                            }

                            // Checked once per reconciled VM, so after a change the calls below
                            // can run again for later VMs on the same host.
                            if (hostChanged)
                            {
                                // A subscription license ID reported by
                                // ConfigureNewVirtualMachines triggers a license sync event.
                                if (!string.IsNullOrEmpty(subLicenseIdOfVM))
                                {
                                    this.SubscriptionLicenseSyncEventHandler?.Invoke(
                                        this,
                                        new SubscriptionLicenseSyncEventArgs(subLicenseIdOfVM));
                                }

                                // At this point the caller's dictionary holds only entries added
                                // by earlier hosts, because this host's entry is added after the
                                // try/catch.
                                if (newConfiguredVirtualMachines.Count > 0)
                                {
                                    // Creates summary rows for the newly configured VMs, then
                                    // raises the MSP update event.
                                    SummaryUpdaters.CreateVirtualMachineOnFirstConfigure(
                                           this.database,
                                           this.connectionStringDetails,
                                     newConfiguredVirtualMachines,
                                           this.logProvider);

                                    // inform the MSP relay that things have changed
                                    this.UpdateMspEventHandler?.Invoke(this, new EventArgs());
                                }
                            }
                        }
                    }

                    // Runs once per host after the VM loop and sends the moved and renamed records
                    // collected above.
                    SummaryUpdaters.UpdateHostDetailsAndVirtualMachineName(
                            this.database,
                            this.connectionStringDetails,
                        configuredVirtualMachines,
                            this.logProvider);
                }
                catch (Exception ex)
                {
                    // Logs the failure with the host name. Only the first error per host ID is
                    // stored in hostErrors; later errors for the same ID are dropped.
                    this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Failed to process Configured Host: {0}", configuredHost.HostName), ex);
                    if (!hostErrors.ContainsKey(configuredHost.ID))
                    {
                        var wex = new ErrorMessage();
                        // The error is built from the exception with a local-time timestamp.
                        wex.BuildFromException(DateTime.Now, ex);
                        hostErrors.Add(configuredHost.ID, wex);
                    }
                }

                // Runs whether or not the try block finished, so VMs configured before a failure
                // are still reported to the caller.
                if (newConfiguredVmInThisCluster.Count > 0)
                {
                    // Adds this host's newly configured VMs to the caller's dictionary, keyed by
                    // the host.
                    newConfiguredVirtualMachines.Add(configuredHost, newConfiguredVmInThisCluster.Values.ToList());
                }

                // Stops the per-host timer once the host's results have been handed back.
                singleHostWatch.Stop();
                // The elapsed time is traced under the fixed category "DiscoveryM", along with the
                // host ID.
                this.logProvider.Trace("DiscoveryM", $"ConfiguredHostList {configuredHost.ID} Single Host: {singleHostWatch.ElapsedMilliseconds} ms");
            }
        }
    }
}
