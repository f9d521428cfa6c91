/*
 * Implements IRestService operations in which each method opens an agent client through
 * AgentWcfClientFactory, calls IAgentService and reshapes what comes back. The operations list
 * restorable backup versions of a virtual machine from a configured or unconfigured backup
 * location, list a host's datastores, delete one host or every host of a cluster, fetch one VM
 * summary, and set sandbox restore through the SkipVss backup setting. The methods share no state;
 * each creates its own proxy and disposes it with using. Every ServiceReturn is compared with
 * NoError before its out or ref data is read. Three methods turn a TimeoutException into
 * EventOrJobRunningException and any other exception into a traced TalkativeFaultException with
 * UnknownError; GetSummaryVmList wraps every exception, and the last two methods catch nothing.
 */
namespace Lannoto.Services.Rest.Library
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.ServiceModel;
    using Lannoto.Contracts.Data;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Config.DatabaseMappings;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Mappers.Config;
    using Lannoto.Contracts.Mappers.License;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Services.Agent.Proxy;
    using Lannoto.Services.Rest.Library.Interface;
    using Lannoto.Services.Rest.Library.Mappers;
    using Lannoto.Vmb.SharedContracts;
    using Lannoto.Vmb.SharedContracts.Data.BackupData;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.Jobs;
    using Lannoto.Vmb.SharedContracts.Data.Licensing;
    using WelleRix.Contracts.Dto;

    #endregion

    public partial class RestService : IRestService
    {
        #region Public Methods and Operators

        /// <summary>
        /// Gets the restorable versions of the virtual machine
        /// </summary>
        /// <param name="sessionToken">
        /// The session token.
        /// </param>
        /// <param name="lannotoVirtualMachineRef">
        /// The lannoto virtual machine reference.
        /// </param>
        /// <param name="backupLocationId">
        /// The backup location identifier.
        /// </param>
        /// <param name="isPrimary">
        /// The is primary.
        /// </param>
        /// <returns>
        /// Collection of <see cref="RestorableBackup"/>.
        /// </returns>
        /// <exception cref="TalkativeFaultException">
        /// The various faults that can be thrown. Depends on the underlying service.
        /// </exception>
        //// ReSharper disable once UnusedMember.Global
        public List<RestorableBackup> GetRestorableVersionsOfVirtualMachine(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId, bool isPrimary)
        {
            // Collects only the versions that pass the cluster and VM identity filter below. It is
            // converted with RestoreWheelDtoConverter on every normal return, so any failed lookup
            // on the way yields an empty list rather than a fault.
            List<VirtualMachineRestoreDetails> restoreableVersions = new List<VirtualMachineRestoreDetails>();
            try
            {
                // One proxy serves the whole sequence of VM lookup, host lookup and version query,
                // and it is disposed before the conversion at the end.
                using (var serviceProxy = AgentWcfClientFactory.CreateGenericClientAndOpen<IAgentService>())
                {
                    // The VM is looked up by its reference alone. If the call fails or finds
                    // nothing, control skips to the final return with an empty list.
                    ServiceReturn result = serviceProxy.ServiceInstance.ConfigGetVirtualMachine(sessionToken, new List<string> { lannotoVirtualMachineRef }, out List<VirtualMachine> virtualMachines);

                    if (result.ReturnResult == ServiceReturnResult.NoError && virtualMachines.Any())
                    {
                        // With a single reference requested, only the first returned VM is used.
                        VirtualMachine virtualMachine = virtualMachines.First();

                        // The host is needed for its ClusterId, which together with the VM's
                        // system ID identifies the VM to the restore query and to the filter.
                        result = serviceProxy.ServiceInstance.ConfigGetHost(sessionToken, virtualMachine.HostId, true, out Host host);
                        if (result.ReturnResult != ServiceReturnResult.NoError || host == null)
                        {
                            // restoreableVersions is still empty here, so this returns an empty
                            // converted list when the host cannot be resolved.
                            return restoreableVersions.Select(RestoreWheelDtoConverter.FromVirtualMachineRestoreDetails).ToList();
                        }

                        // The identifier pairs the host's cluster with the VM's system ID; the
                        // restore query is limited to this single VM.
                        ClusterVmIdentifier clusterVmIdentifier = new ClusterVmIdentifier { ClusterId = host.ClusterId, VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId };

                        BackupLocation location = null;
                        // Stays false when the location is found in the primary pool. It becomes
                        // true only when the ID matches a location in a secondary pool, and it
                        // selects which branch queries versions below.
                        bool changedBrokenLocationFlag = false;

                        // Try to use the passed primary location
                        location = virtualMachine.PrimaryRepositoryPool.BackupLocations.FirstOrDefault(bl => bl.ID.Equals(backupLocationId, StringComparison.OrdinalIgnoreCase));

                        // The primary pool is searched first, so an ID present in both the primary
                        // and a secondary pool is treated as primary.
                        if (location == null)
                        {
                            // Location not found
                            // Check all secondary locations, take the first match with same ID
                            foreach (BackupLocationPool pool in virtualMachine.SecondaryRepositoryPools)
                            {
                                // Once a match is found, every later pool is skipped, so the first
                                // secondary pool holding the ID wins. Pools with a null or empty
                                // location list are also skipped.
                                if (location != null || pool.BackupLocations == null || !pool.BackupLocations.Any())
                                {
                                    continue;
                                }

                                location = pool.BackupLocations.FirstOrDefault(location => location.ID.Equals(backupLocationId, StringComparison.OrdinalIgnoreCase));

                                // Example: if the backup location ID is missing from the primary
                                // pool but present in the second secondary pool, location is set
                                // from that pool and the flag turns true.
                                if (location != null)
                                {
                                    //// Flag this location as the original broken primary location
                                    changedBrokenLocationFlag = true;
                                }
                            }
                        }

                        // An ID that matches no location in any pool leaves location null, and the
                        // method returns an empty list.
                        if (location != null)
                        {
                            // The two branches differ only in the boolean passed to the restore
                            // query: true for a primary-pool location, false for a secondary one.
                            if (!changedBrokenLocationFlag)
                            {
                                List<VirtualMachineRestoreDetails> virtualMachineVersions = null;
                                // virtualMachineVersions starts as null and is filled through the
                                // ref parameter.
                                result = serviceProxy.ServiceInstance.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(sessionToken, location, true, new List<ClusterVmIdentifier> { clusterVmIdentifier }, ref virtualMachineVersions);

                                if (result.ReturnResult == ServiceReturnResult.NoError && virtualMachineVersions.Any())
                                {
                                    foreach (VirtualMachineRestoreDetails restoreableVersion in virtualMachineVersions)
                                    {
                                        // A version is kept only when its ClusterId and
                                        // VirtualMachineSystemId both match the host and VM,
                                        // compared ordinally and ignoring case; an empty value on
                                        // either side drops it. Example: a version with ClusterId
                                        // "C1" matches a host ClusterId of "c1".
                                        if (string.IsNullOrEmpty(restoreableVersion.ClusterId) ||
                                            string.IsNullOrEmpty(restoreableVersion.VirtualMachineSystemId) ||
                                            string.IsNullOrEmpty(host.ClusterId) ||
                                            string.IsNullOrEmpty(virtualMachine.VirtualMachineSystemId) ||
                                            !restoreableVersion.ClusterId.Equals(host.ClusterId, StringComparison.OrdinalIgnoreCase) ||
                                            !restoreableVersion.VirtualMachineSystemId.Equals(virtualMachine.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            continue;
                                        }

                                        // Matching versions are added in the order the service
                                        // returned them.
                                        restoreableVersions.Add(restoreableVersion);
                                    }
                                }
                            }
                            else
                            {
                                List<ClusterVmIdentifier> clusterVmIdentifiers = new List<ClusterVmIdentifier> { clusterVmIdentifier };

                                List<VirtualMachineRestoreDetails> virtualMachineVersions = null;
                                // Same query as the primary branch, but with false because the
                                // location came from a secondary pool.
                                result = serviceProxy.ServiceInstance.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(sessionToken, location, false, clusterVmIdentifiers, ref virtualMachineVersions);

                                if (result.ReturnResult == ServiceReturnResult.NoError && virtualMachineVersions.Any())
                                {
                                    foreach (VirtualMachineRestoreDetails restoreableVersion in virtualMachineVersions)
                                    {
                                        // Validate we got the ClusterId and and the SystemId from the VM and the host
                                        if (string.IsNullOrEmpty(restoreableVersion.ClusterId) ||
                                            string.IsNullOrEmpty(restoreableVersion.VirtualMachineSystemId) ||
                                            string.IsNullOrEmpty(host.ClusterId) ||
                                            string.IsNullOrEmpty(virtualMachine.VirtualMachineSystemId) ||
                                            !restoreableVersion.ClusterId.Equals(host.ClusterId, StringComparison.OrdinalIgnoreCase) ||
                                            !restoreableVersion.VirtualMachineSystemId.Equals(virtualMachine.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            continue;
                                        }

                                        restoreableVersions.Add(restoreableVersion);
                                    }
                                }
                            }
                        }
                    }
                }

                // Also reached when the VM lookup fails or returns no VM, in which case the list
                // is empty.
                return restoreableVersions.Select(RestoreWheelDtoConverter.FromVirtualMachineRestoreDetails).ToList();
            }
            catch (System.TimeoutException)
            {
                // A timeout is reported to callers as EventOrJobRunningException instead of a
                // generic fault. Because it is thrown from a catch clause, the general catch below
                // does not intercept it.
                this.Trace.TraceError($"Got service timeout throwing EventOrJobRunningException");
                throw new EventOrJobRunningException();
            }
            catch (Exception e)
            {
                // Every other exception, including any raised inside the conversion, is traced
                // with the VM reference and surfaced as UnknownError.
                this.TraceExceptionReturnServiceFault($"Failed getting restorable versions of VM: {lannotoVirtualMachineRef}", e, ServiceReturnResult.UnknownError);
                throw new TalkativeFaultException(ServiceReturnResult.UnknownError);
            }
        }

        /// <summary>
        /// The get unconfigured restorable versions of virtual machine.
        /// </summary>
        /// <param name="sessionToken">
        /// The session token.
        /// </param>
        /// <param name="clusterId">
        /// The cluster Id.
        /// </param>
        /// <param name="virtualMachineSystemId">
        /// The virtual machine system Id.
        /// </param>
        /// <param name="backupLocationId">
        /// The backup location Id.
        /// </param>
        /// <param name="isPrimary">
        /// The is primary.
        /// </param>
        /// <returns>
        /// Collection of <see cref="RestorableBackup"/>
        /// </returns>
        /// <exception cref="TalkativeFaultException">
        /// Depending on the thrown service exception a TalkativeFaultException is thrown.
        /// </exception>
        //// ReSharper disable once UnusedMember.Global
        public List<RestorableBackup> GetUnconfiguredRestorableVersionsOfVirtualMachine(
            string sessionToken,
            string clusterId,
            string virtualMachineSystemId,
            string backupLocationId,
            bool isPrimary)
        {
            // Receives the path-level versions returned for each matching discovery entry, not the
            // discovery entries themselves.
            List<VirtualMachineRestoreDetails> restoreableVersions = new List<VirtualMachineRestoreDetails>();
            try
            {
                // The using declaration keeps the proxy open for the rest of the try block, across
                // the location lookup and every per-path query.
                using var serviceProxy = AgentWcfClientFactory.CreateGenericClientAndOpen<IAgentService>();
                // The backup location is resolved by its ID first; if the lookup fails or returns
                // null, the result is an empty list.
                if (serviceProxy.ServiceInstance.ConfigGetBackupLocation(sessionToken, backupLocationId, out BackupLocation location).ReturnResult == ServiceReturnResult.NoError && location != null)
                {
                    // As in the configured case, the branches differ only in the boolean handed to
                    // the unconfigured-location query.
                    if (isPrimary)
                    {
                        // Lists every VM found at the location, which is then narrowed to the
                        // requested cluster and system ID in the loop below.
                        ServiceReturn result = serviceProxy.ServiceInstance.GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(sessionToken, location, true, out List<VirtualMachineRestoreDetails> resultVirtualMachineVersions);

                        if ((result.ReturnResult == ServiceReturnResult.NoError) && resultVirtualMachineVersions.Any())
                        {
                            // Declared once outside the loop and passed by ref to each per-path
                            // call.
                            List<VirtualMachineRestoreDetails> pathVersions = null;
                            foreach (VirtualMachineRestoreDetails restoreableVersion in resultVirtualMachineVersions)
                            {
                                // The filter uses the caller's clusterId and
                                // virtualMachineSystemId instead of a host lookup. If either
                                // argument is null or empty, every entry is skipped and the method
                                // returns an empty list.
                                if (string.IsNullOrEmpty(restoreableVersion.ClusterId) || string.IsNullOrEmpty(restoreableVersion.VirtualMachineSystemId) ||
                                    string.IsNullOrEmpty(clusterId) || string.IsNullOrEmpty(virtualMachineSystemId) ||
                                    !restoreableVersion.ClusterId.Equals(clusterId, StringComparison.OrdinalIgnoreCase) ||
                                    !restoreableVersion.VirtualMachineSystemId.Equals(virtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // Each matching entry's SourcePath is queried on its own. Example:
                                // two matching entries produce two calls, and each successful
                                // non-empty reply is appended.
                                ServiceReturn returned = serviceProxy.ServiceInstance.GetRestorableVirtualMachinesFromPaths(sessionToken, location, new List<string> { restoreableVersion.SourcePath }, ref pathVersions);
                                if ((returned.ReturnResult == ServiceReturnResult.NoError) && pathVersions.Any())
                                {
                                    // AddRange appends the whole reply, so one source path can add
                                    // several versions.
                                    restoreableVersions.AddRange(pathVersions);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Secondary-location variant; the false flag is the only difference from
                        // the branch above.
                        ServiceReturn result = serviceProxy.ServiceInstance.GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(sessionToken, location, false, out List<VirtualMachineRestoreDetails> resultVirtualMachineVersions);

                        if ((result.ReturnResult == ServiceReturnResult.NoError) && resultVirtualMachineVersions.Any())
                        {
                            List<VirtualMachineRestoreDetails> returnVersions = null;
                            foreach (VirtualMachineRestoreDetails restoreableVersion in resultVirtualMachineVersions)
                            {
                                if (string.IsNullOrEmpty(restoreableVersion.ClusterId) || string.IsNullOrEmpty(restoreableVersion.VirtualMachineSystemId) ||
                                    string.IsNullOrEmpty(clusterId) || string.IsNullOrEmpty(virtualMachineSystemId) ||
                                    !restoreableVersion.ClusterId.Equals(clusterId, StringComparison.OrdinalIgnoreCase) ||
                                    !restoreableVersion.VirtualMachineSystemId.Equals(virtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // Same per-path query as the primary branch, using a separate ref
                                // list.
                                ServiceReturn returned = serviceProxy.ServiceInstance.GetRestorableVirtualMachinesFromPaths(sessionToken, location, new List<string> { restoreableVersion.SourcePath }, ref returnVersions);
                                if ((returned.ReturnResult == ServiceReturnResult.NoError) && returnVersions.Any())
                                {
                                    restoreableVersions.AddRange(returnVersions);
                                }
                            }
                        }
                    }
                }

                // Discovery entries pass only through their source paths; what is converted and
                // returned is the collected path results.
                return restoreableVersions.Select(RestoreWheelDtoConverter.FromVirtualMachineRestoreDetails).ToList();
            }
            catch (System.TimeoutException)
            {
                this.Trace.TraceError($"Got service timeout throwing EventOrJobRunningException");
                throw new EventOrJobRunningException();
            }
            catch (Exception e)
            {
                // The trace message carries both identifiers, because this method has no VM
                // reference to report.
                this.TraceExceptionReturnServiceFault(
                    $"Failed getting restorable versions of VM: {virtualMachineSystemId} on cluster {clusterId}",
                    e,
                    ServiceReturnResult.UnknownError);
                throw new TalkativeFaultException(ServiceReturnResult.UnknownError);
            }
        }

        /// <summary>
        /// Uses two separate proxies, one for the host lookup and one for the datastore query.
        /// There is no catch, so exceptions from either call reach the caller unwrapped.
        /// </summary>
        public List<string> GetDatastoresForHost(string sessionToken, string lannotoHostRef)
        {
            Host host = null;
            ServiceReturn result = default(ServiceReturn);
            using (var serviceProxy = AgentWcfClientFactory.CreateGenericClientAndOpen<IAgentService>())
            {
                // The host is fetched with the same arguments that
                // GetRestorableVersionsOfVirtualMachine uses, and the resulting object is passed
                // whole to GetHostDatastores.
                result = serviceProxy.ServiceInstance.ConfigGetHost(sessionToken, lannotoHostRef, true, out host);
            }

            // The host result is checked before the host object is used in the second call.
            this.CheckIfServiceReturnIsErrorAndThrowTalkativeFault(result, $"Failed getting host {lannotoHostRef}", ServiceReturnResult.UnknownError);

            // Starts as an empty list and is passed by ref, so the service can fill or replace it.
            List<string> datastores = new List<string>();

            using (var serviceProxy = AgentWcfClientFactory.CreateGenericClientAndOpen<IAgentService>())
            {
                result = serviceProxy.ServiceInstance.GetHostDatastores(sessionToken, host, ref datastores);
            }

            this.CheckIfServiceReturnIsErrorAndThrowTalkativeFault(result, $"Failed getting datastores for host {lannotoHostRef}", ServiceReturnResult.UnknownError);

            // Returned only after the datastore result has passed the same check.
            return datastores;
        }

        /// <summary>
        /// The delete host or cluster.
        /// </summary>
        /// <param name="hostIdOrLannotoHypervisorRef">
        /// The host or cluster reference rest id.
        /// </param>
        /// <returns>
        /// True if hosts were deleted
        /// </returns>
        /// <exception cref="TalkativeFaultException">
        /// a Talkative exception is thrown
        /// </exception>
        //// ReSharper disable once UnusedMember.Global
        public bool DeleteHostOrCluster(string sessionToken, string hostIdOrLannotoHypervisorRef)
        {
            // Holds the most recent service result: the host listing, or the delete call when one
            // is made. The check after the using block examines whichever ran last.
            ServiceReturn result = null;
            List<Host> hostsToDelete = new List<Host>();
            // Stays false unless ConfigDeleteHosts sets it through the ref parameter.
            bool deleted = false;
            try
            {
                using (var serviceProxy = AgentWcfClientFactory.CreateGenericClientAndOpen<IAgentService>())
                {
                    // The full host list is fetched and the target hosts are chosen locally.
                    result = serviceProxy.ServiceInstance.ConfigGetHosts(sessionToken, out IEnumerable<Host> allHosts, false, false, false, true);

                    // Materialising the sequence lets Any, SingleOrDefault and Where enumerate it
                    // repeatedly without calling the source again.
                    allHosts = allHosts != null ? allHosts.ToList() : null;

                    // When no hosts are known, nothing is deleted and false is returned without
                    // any fault.
                    if (result.ReturnResult != ServiceReturnResult.NoError || allHosts == null || !allHosts.Any())
                    {
                        return false;
                    }

                    // A value in GUID format is treated as one host ID; any other string is
                    // treated as a cluster ID. The parsed guid itself is not used.
                    var isStandaloneHostBool = Guid.TryParse(hostIdOrLannotoHypervisorRef, out Guid guid);
                    if (isStandaloneHostBool)
                    {
                        // Host IDs are compared with ordinal, case-sensitive Equals.
                        // SingleOrDefault throws if more than one host shares the ID, and the
                        // general catch then reports UnknownError.
                        Host hostToDelete = allHosts.SingleOrDefault(host => host.ID.Equals(hostIdOrLannotoHypervisorRef));
                        if (hostToDelete != null)
                        {
                            hostsToDelete.Add(hostToDelete);
                        }
                    }
                    else
                    {
                        // Cluster IDs are compared ignoring case. Every host in the cluster is
                        // selected, so deleting a cluster deletes all of its hosts.
                        hostsToDelete = allHosts.Where(host => host.ClusterId.Equals(hostIdOrLannotoHypervisorRef, StringComparison.OrdinalIgnoreCase)).ToList();
                    }

                    // When nothing matches, ConfigDeleteHosts is never called. The earlier NoError
                    // listing result then passes the check and false is returned.
                    if (hostsToDelete.Any())
                    {
                        // The host IDs and their cluster IDs are sent as two parallel sequences
                        // built from the same list, so each position pairs a host with its own
                        // cluster.
                        result = serviceProxy.ServiceInstance.ConfigDeleteHosts(sessionToken, hostsToDelete.Select(host => host.ID), hostsToDelete.Select(host => host.ClusterId), ref deleted);
                    }
                }

                // Runs outside the using block, after the proxy is disposed, and checks whichever
                // of the two results was set last.
                this.CheckIfServiceReturnIsErrorAndThrowTalkativeFault(result, "Failed deleting clusters and hosts");
                return deleted;
            }
            catch (System.TimeoutException)
            {
                this.Trace.TraceError($"Got service timeout throwing EventOrJobRunningException");
                throw new EventOrJobRunningException();
            }
            catch (Exception e)
            {
                this.TraceExceptionReturnServiceFault($"Failed deleting hyper-visor {hostIdOrLannotoHypervisorRef}", e);
                throw new TalkativeFaultException(ServiceReturnResult.UnknownError);
            }
        }

        /// <summary>
        /// The get summary vm list.
        /// </summary>
        /// <param name="sessionToken">
        /// The session token.
        /// </param>
        /// <param name="hypervisorVirtualMachineUuid">
        /// The hypervisor VM name.
        /// </param>
        /// <returns>
        /// The <see cref="VirtualMachineSummary"/>.
        /// </returns>
        //// ReSharper disable once UnusedMember.Global
        public VirtualMachineSummary GetSummaryVmList(string sessionToken, string hypervisorVirtualMachineUuid)
        {
            // Unlike the methods above, this one has no separate timeout catch, so a timeout ends
            // up as a TalkativeFaultException with UnknownError.
            ServiceReturn result = null;
            IEnumerable<VirtualMachineSummary> vmSummaries;
            try
            {
                using (var serviceProxy = AgentWcfClientFactory.CreateGenericClientAndOpen<IAgentService>())
                {
                    // An empty identifier list is passed, and the single VM is picked out locally
                    // from the returned summaries.
                    result = serviceProxy.ServiceInstance.GetVirtualMachineSummary(sessionToken, new List<ClusterVmIdentifier>(), out vmSummaries);
                }

                this.CheckIfServiceReturnIsErrorAndThrowTalkativeFault(
                    result,
                    $"Failed getting summary virtual machine list for virtual machine: {hypervisorVirtualMachineUuid}");

                // Matches on VirtualMachineSystemId ordinally, ignoring case.
                var availableVms = vmSummaries.Where(vm => vm.VirtualMachineSystemId.Equals(hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase)).ToList();
                if (availableVms == null || !availableVms.Any())
                {
                    // This exception is raised inside the try, so the catch below traces it and
                    // rethrows it as TalkativeFaultException with UnknownError.
                    throw new EntityNotFoundException(
                        $"The virtual machine with identifier {hypervisorVirtualMachineUuid} was either not found, or the discovery for this hypervisor has failed.");
                }

                // When several summaries share the system ID, the first in service order is
                // returned.
                return availableVms.First();
            }
            catch (Exception e)
            {
                // Every failure, including a failed service result and the not-found case, ends
                // here with the same message and UnknownError.
                this.TraceExceptionReturnServiceFault(
                    $"Failed getting summary virtual machine list for virtual machine: {hypervisorVirtualMachineUuid}",
                    e,
                    ServiceReturnResult.UnknownError);
                throw new TalkativeFaultException(ServiceReturnResult.UnknownError);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The use sandbox restore for virtual machine.
        /// </summary>
        /// <param name="sessionToken">
        /// The session token.
        /// </param>
        /// <param name="lannotoVirtualMachineRef">
        /// The lannoto virtual machine reference.
        /// </param>
        /// <param name="useSandboxRestore">
        /// The use sandbox restore.
        /// </param>
        /// <exception cref="TalkativeFaultException">
        /// throws exception while any of the API call return a failure
        /// </exception>
        // ReSharper disable once UnusedMember.Global
        public void UseSandboxRestoreForVirtualMachine(string sessionToken, string lannotoVirtualMachineRef, bool useSandboxRestore)
        {
            // Sandbox restore is stored inversely as SkipVss. Example: useSandboxRestore true sets
            // SkipVss to false, and false sets it to true.
            bool enabledBoolean = useSandboxRestore;
            // The same proxy is used to read the VM and to write its settings. There is no catch,
            // so service exceptions propagate unwrapped.
            using var serviceProxy = AgentWcfClientFactory.CreateGenericClientAndOpen<IAgentService>();

            ServiceReturn result = serviceProxy.ServiceInstance.ConfigGetVirtualMachine(sessionToken, new List<string> { lannotoVirtualMachineRef }, out List<VirtualMachine> virtualMachines);

            // An unknown machine or a failed lookup throws a fault, and nothing is changed.
            if (result.ReturnResult != ServiceReturnResult.NoError || !virtualMachines.Any())
            {
                // A failed ServiceReturn is handled by this check. The throw on the next line
                // covers the case where the call reports NoError but returns no VM.
                this.CheckIfServiceReturnIsErrorAndThrowTalkativeFault(result, $"Failed getting VM: {lannotoVirtualMachineRef}");
                throw new TalkativeFaultException(ServiceReturnResult.UnknownError);
            }

            // Only the first VM for the reference is considered.
            var resolvedVm = virtualMachines.FirstOrDefault();
            // Reached only if the list's first element is null; the method then returns with no
            // settings written.
            if (resolvedVm == null)
            {
                return;
            }

            // The new settings start from the VM's current backup settings as mapped by
            // VirtualMachineMapper, so only SkipVss is set here.
            VirtualMachineBackupSettingsDei newBackupSettings =
                VirtualMachineMapper.MapBackupSettingsToDei(resolvedVm.BackupSettings);

            newBackupSettings.SkipVss = !enabledBoolean;

            // The settings are keyed by the same reference that was used for the lookup.
            result = serviceProxy.ServiceInstance.ConfigUpsertVirtualMachineBackupSettings(
                sessionToken,
                new Dictionary<string, VirtualMachineBackupSettingsDei>
                    { { lannotoVirtualMachineRef, newBackupSettings } },
                true);

            // The write result is checked separately, so a failed upsert is reported with its own
            // message.
            this.CheckIfServiceReturnIsErrorAndThrowTalkativeFault(
                result,
                $"Failed using sandbox restore for VM: {lannotoVirtualMachineRef}");
        }

        #endregion
    }
}
