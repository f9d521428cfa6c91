/*
 * Serves the host-environment requests of the agent service: browsing directories, cluster and
 * host lookups, virtual disk and VM queries, connection tests, datastores, discovery, VM deletion,
 * snapshot checks and listing the virtual disks of a backup. Each method first sets its out values
 * to defaults, then checks the session token. It then dispatches on the host type to the Hyper-V
 * remote provider, the VMware provider or a provider from providerFactory, and maps the outcome
 * into an AgentServiceReturn. Any exception raised inside the try, including deliberate
 * NotSupportedException and ArgumentOutOfRangeException throws, is caught and reported as
 * UnhandledException, wrapped in an error code specific to that method.
 */
#define TRACE

namespace Lannoto.Agent.ServiceImplementation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Lannoto.Agent.Interface;
    using Lannoto.Agent.Interface.Data;
    using Lannoto.Agent.Mappers;
    using Lannoto.Agent.ServiceImplementation.Helpers;
    using Lannoto.Agent.ServiceImplementation.Providers.Core;
    using Lannoto.Agent.ServiceImplementation.Providers.FileLevelRestore;
    using Lannoto.BackupServer.Interface.Data;
    using Lannoto.Resources.Strings;    
    using Lannoto.SubAgent.Interface.Data;
    using Lannoto.SubAgent.Proxy;
    using Lannoto.SubAgent.Proxy.Files;

    /// <summary>
    /// The server side implementation of the AgentService contract.
    /// </summary>
    public partial class AgentService : IAgentService, IAgentBackupOperations, IAgentConfiguration, IAgentConnectionManagement, IAgentDriveManagement, IAgentErrorHistory, IAgentFileSystem, IAgentHistory, IAgentHostEnvironment, IAgentInstantBoot, IAgentItemLevelRestore, IAgentJobManagement, IAgentJobScheduling, IAgentLicensing, IAgentMaintenance, IAgentMigrate, IAgentNotifications, IAgentOffsiteCopyOperations, IAgentProgress, IAgentQueries, IAgentRestoreOperations, IAgentVirtualMachineSummary, IAgentReports, IAgentCallbacks, IAgentInstallers, IAgentExchangeItemLevelRestore, IAgentCharts, IAgentCentralMonitoringConsole, IAgentErrorReport, IAgentMspLink
    {
        /// <summary>
        /// Gets the sub directories that are inside the specified directory path.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="host">Host to scan.</param>
        /// <param name="directoryPath">The directory path.</param>
        /// <param name="ignoreHiddenOrSystem">if set to <c>true</c> [ignore hidden or system].</param>
        /// <param name="subDirectories">The sub directories.</param>
        /// <returns>An AgentServiceReturn object.</returns>
        public AgentServiceReturn GetSubDirectories(string sessionToken, Lannoto.Contracts.Data.Config.Host host, string directoryPath, bool ignoreHiddenOrSystem, out List<Lannoto.Contracts.Data.DriveManagement.LannotoDirectoryInfo> subDirectories)
        {
            // The list is created before the try, so a caller gets an empty list rather than null
            // when the token check fails or an exception is caught.
            subDirectories = new List<Lannoto.Contracts.Data.DriveManagement.LannotoDirectoryInfo>();
            try
            {
                // Every method in this class starts with the same gate: a token that fails
                // verification returns LicenseProblem with a per-method error code, and no
                // provider is touched.
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_287.ToString()));
                }
                // A null host means the agent's own machine, so the local environment provider
                // answers without any remote connection.
                if (null == host)
                {
                    subDirectories = this.providerFactory.AgentEnvironmentProvider.GetSubDirectories(directoryPath, ignoreHiddenOrSystem);
                }
                else
                {
                    // Only Hyper-V hosts can be browsed remotely. Here SCVMM falls to the default
                    // branch, unlike in the other methods of this class.
                    switch (host.HostType)
                    {
                        case Lannoto.Contracts.Data.Config.HostType.HyperV:
                            subDirectories = this.hyperVRemoteHostEnvironmentProvider.GetSubDirectories(host, directoryPath, ignoreHiddenOrSystem);
                            break;
                        // The VMware and default branches return NotSupportedException directly
                        // rather than throwing it. The caller therefore sees that exception
                        // instead of one wrapped in error code 107.
                        case Lannoto.Contracts.Data.Config.HostType.VMware:
                            return Response.Map(AgentServiceReturnResult.UnhandledException, new NotSupportedException());
                        default:
                            return Response.Map(AgentServiceReturnResult.UnhandledException, new NotSupportedException());
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                // Provider failures are wrapped so the error code is the outer message and the
                // original exception survives as the inner exception.
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_107.ToString(), e));
            }
        }

        /// <summary>
        /// Returns the hosts in a cluster.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn GetHostsInCluster(string sessionToken, Lannoto.Contracts.Data.HostManagement.HostCluster hostCluster, out List<Lannoto.Contracts.Data.Config.Host> clusterHosts)
        {
            // An empty list is the result on every failure path.
            clusterHosts = new List<Lannoto.Contracts.Data.Config.Host>();
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_297.ToString()));
                }
                // A null hostCluster throws when ClusterType is read, and the catch below reports
                // it as UnhandledException with code 117.
                switch (hostCluster.ClusterType)
                {
                    case Lannoto.Contracts.Data.HostManagement.ClusterType.HyperV:
                    case Lannoto.Contracts.Data.HostManagement.ClusterType.SCVMM:
                        throw new NotSupportedException();
                    // Only VMware clusters can list their hosts. The Hyper-V and SCVMM throws
                    // above are caught and reported with code 117.
                    case Lannoto.Contracts.Data.HostManagement.ClusterType.VMware:
                        clusterHosts = this.vmwareHostEnvironmentProvider.GetHostsInCluster(hostCluster);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_117.ToString(), e));
            }
        }

        /// <summary>
        /// Gets the cluster.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn GetCluster(string sessionToken, Lannoto.Contracts.Data.Config.Host host, out Lannoto.Contracts.Data.HostManagement.HostCluster hostCluster)
        {
            // Stays null on failure, so callers must check the returned result before using the
            // cluster.
            hostCluster = null;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_298.ToString()));
                }
                // Hyper-V and SCVMM hosts share the Hyper-V remote provider, and VMware uses its
                // own provider. Any other type is thrown as out of range and ends up in the catch.
                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        hostCluster = this.hyperVRemoteHostEnvironmentProvider.GetCluster(host);
                        break;
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        hostCluster = this.vmwareHostEnvironmentProvider.GetCluster(host);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("host.HostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_118.ToString(), e));
            }
        }

        /// <summary>
        /// Gets the virtual machine disks.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn GetVirtualMachineDisks(string sessionToken, Lannoto.Contracts.Data.Config.Host host, Lannoto.Contracts.Data.Config.VirtualMachine virtualMachine, out List<Lannoto.Contracts.Data.HostManagement.VirtualDisk> disks)
        {
            // An empty list is returned if the token check fails or any lookup throws.
            disks = new List<Lannoto.Contracts.Data.HostManagement.VirtualDisk>();
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_300.ToString()));
                }
                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                         // For Hyper-V and SCVMM, the host parameter is replaced by the node
                         // reported as running the VM. The disk query on the next line then goes
                         // to that node rather than to the host that was passed in, so these two
                         // steps must stay in this order.
                         host = this.providerFactory.VirtualMachineLocatorProvider.GetNodeWhereVmIsRunning(host.ID, virtualMachine.VirtualMachineSystemId, virtualMachine.ID, true);
                         disks = this.hyperVRemoteHostEnvironmentProvider.GetVirtualDisks(host, virtualMachine);
                        break;
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        disks = this.vmwareHostEnvironmentProvider.GetVirtualDisks(host, virtualMachine);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_120.ToString(), e));
            }
        }

        /// <summary>
        /// Tests the host connection.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn TestHostConnection(string sessionToken, Lannoto.Contracts.Data.Config.Host host, Lannoto.Contracts.Data.Vmware.ConnectionsToTest connectionsToTest, out bool successfulConnectionManagementConsole, out bool successfulConnectionHypervisor, out Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason failureReason, out string hostName)
        {
            // Every out value is given a default before the try. Passing out parameters by ref
            // below requires them to be definitely assigned first, and the defaults are also what
            // callers see on any early return.
            hostName = "Untitled Host";
            successfulConnectionManagementConsole = false;
            successfulConnectionHypervisor = false;
            failureReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason.NONE;

            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_301.ToString()));
                }

                // The providers update the four values through ref. Whatever they have set before
                // an exception remains visible to the caller, even though the result is
                // UnhandledException.
                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        this.hyperVRemoteHostEnvironmentProvider.TestHostConnection(host, connectionsToTest, ref successfulConnectionManagementConsole, ref successfulConnectionHypervisor, ref failureReason, ref hostName);
                        break;
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        this.vmwareHostEnvironmentProvider.TestHostConnection(host, connectionsToTest, ref successfulConnectionManagementConsole, ref successfulConnectionHypervisor, ref failureReason, ref hostName);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_121.ToString(), e));
            }
        }

        /// <summary>
        /// Gets the virtual machine count.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn GetVirtualMachineCount(string sessionToken, Lannoto.Contracts.Data.Config.Host host, out int count)
        {
            // Zero is reported if the request is rejected or fails, so callers cannot tell an
            // empty host from a failed count without checking the result.
            count = 0;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_302.ToString()));
                }

                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        count = this.hyperVRemoteHostEnvironmentProvider.GetVirtualMachineCount(host);
                        break;
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        count = this.vmwareHostEnvironmentProvider.GetVirtualMachineCount(host);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_122.ToString(), e));
            }
        }

        /// <summary>
        /// Gets the host datastores.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn GetHostDatastores(string sessionToken, Lannoto.Contracts.Data.Config.Host host, out List<string> datastores)
        {
            // An empty list is the result unless a VMware host answers.
            datastores = new List<string>();
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_303.ToString()));
                }

                // Datastores are served only for VMware. Hyper-V and SCVMM throw
                // NotSupportedException, which the catch reports under code 123.
                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        throw new NotSupportedException();
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        datastores = this.vmwareHostEnvironmentProvider.GetHostDatastores(host);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_123.ToString(), e));
            }
        }

        /// <summary>
        /// Gets the host datastores.
        /// </summary>
        /// <param name="hosts">The hosts.</param>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn GetHostsDatastores(string sessionToken, List<Lannoto.Contracts.Data.Config.Host> hosts, out Dictionary<Lannoto.Contracts.Data.Config.Host, List<string>> hostsDatastores)
        {
            // The dictionary starts empty and is replaced wholesale by the provider's result on
            // success.
            hostsDatastores = new Dictionary<Lannoto.Contracts.Data.Config.Host, List<string>>();
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_303.ToString()));
                }

                // One non-VMware host anywhere in the list rejects the whole request before any
                // host is queried. An empty list passes this check and goes straight to the
                // provider, and a null list throws here and is caught.
                if (hosts.Any(h => h.HostType != Lannoto.Contracts.Data.Config.HostType.VMware))
                {
                    throw new NotSupportedException();
                }

                // All hosts are handed to the VMware provider in one call, and its dictionary is
                // keyed by the Host objects it returns.
                hostsDatastores = this.vmwareHostEnvironmentProvider.GetHostsDatastores(hosts);

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_429.ToString(), e));
            }
        }

        /// <summary>
        /// Gets the number of cores.
        /// </summary>
        /// <param name="numberOfCores">The number of cores.</param>
        /// <returns>An AgentServiceReturn object describing the result of the request.</returns>
        public AgentServiceReturn GetNumberOfCores(string sessionToken, Lannoto.Contracts.Data.Config.Host host, out int numberOfCores)
        {
            // -1 is the value callers receive when the token is rejected or an exception is
            // caught.
            numberOfCores = -1;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_430.ToString()));
                }

                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        throw new NotSupportedException();
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_432.ToString(), e));
            }
        }

        /// <summary>
        /// Gets the vCenter addtess.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn GetManagementServerAddress(string sessionToken, Lannoto.Contracts.Data.Config.Host host, out string managementServerAddress)
        {
            // An empty string is returned on every failure path.
            managementServerAddress = string.Empty;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_431.ToString()));
                }

                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        throw new NotSupportedException();
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        // The address comes from the vSphere environment provider in
                        // providerFactory, not from the vmwareHostEnvironmentProvider field used
                        // elsewhere.
                        managementServerAddress = this.providerFactory.VSphereEnvironmentProvider.GetVCenterAddress(host);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_433.ToString(), e));
            }
        }

        /// <summary>
        /// Discovers the environment.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn DiscoverEnvironment(string sessionToken, Lannoto.Contracts.Data.Config.Host host, out List<Lannoto.Contracts.Data.Config.Host> hosts)
        {
            // Unlike most methods here, the default is null rather than an empty list, so callers
            // must not enumerate hosts after a failed result.
            hosts = null;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_304.ToString()));
                }

                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        throw new NotSupportedException();
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        hosts = this.providerFactory.VSphereEnvironmentProvider.DiscoverVCenterEnvironment(host);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_124.ToString(), e));
            }
        }

        /// <summary>
        /// Deletes the virtual machine.
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn DeleteVirtualMachine(string sessionToken, Lannoto.Contracts.Data.Config.Host host, Lannoto.Contracts.Data.Config.VirtualMachine virtualMachine)
        {
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_434.ToString()));
                }

                // This method has no out values to reset, so the returned result alone tells the
                // caller whether the VM was deleted. Unsupported host types throw and are reported
                // with code 435.
                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        this.hyperVRemoteHostEnvironmentProvider.DeleteVirtualMachine(host, virtualMachine);
                        break;
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        this.vmwareHostEnvironmentProvider.DeleteVirtualMachine(host, virtualMachine);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_435.ToString(), e));
            }
        }

        /// <summary>
        /// Determines whether a snapshot exists on the specified VM
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn SnapshotExists(string sessionToken, string hostId, string vmSystemId, out bool exists)
        {
            // False is reported on failure, which is indistinguishable from "no snapshot" unless
            // the result is checked.
            exists = false;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_441.ToString()));
                }

                Lannoto.Contracts.Data.Config.Host host;
                // Only the host ID is received, so the host record is loaded from configuration.
                // The unit of work and context are disposed as soon as the host has been read,
                // before any call to vSphere.
                using (var context = this.providerFactory.Config.DbContext)
                using (var uow = context.CreateUnitOfWork(true))
                {
                    host = uow.Hosts.Get(hostId, false);
                }
                // An unknown hostId yields a null host, which is thrown here so it reaches the
                // catch as UnhandledException with code 442.
                if (host == null)
                {
                    throw new ArgumentNullException("host");
                }

                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        // A VirtualMachine is built carrying only the system ID, which is all this
                        // method receives about the VM.
                        exists = this.providerFactory.VSphereEnvironmentProvider.SnapshotExists(host, new Lannoto.Contracts.Data.Config.VirtualMachine() { VirtualMachineSystemId = vmSystemId });
                        break;
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        throw new NotSupportedException();
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_442.ToString(), e));
            }
        }

        /// <summary>
        /// Determines if the specified virtual machine exists
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn VirtualMachineExists(string sessionToken, Lannoto.Contracts.Data.Config.Host host, Lannoto.Contracts.Data.Config.VirtualMachine virtualMachine, out bool exists)
        {
            // False is also what callers get when the token check fails or the provider throws.
            exists = false;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_544.ToString()));
                }

                switch (host.HostType)
                {
                    case Lannoto.Contracts.Data.Config.HostType.HyperV:
                    case Lannoto.Contracts.Data.Config.HostType.SCVMM:
                        exists = this.hyperVRemoteHostEnvironmentProvider.VirtualMachineExists(host, virtualMachine);
                        break;
                    case Lannoto.Contracts.Data.Config.HostType.VMware:
                        exists = this.vmwareHostEnvironmentProvider.VirtualMachineExists(host, virtualMachine);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_545.ToString(), e));
            }
        }

        /// <summary>
        /// Lists virtual disks for backups
        /// </summary>
        /// <returns>
        /// The <see cref="AgentServiceReturn" />.
        /// </returns>
        public AgentServiceReturn ItemLevelRestoreListVirtualDisks(string sessionToken, Lannoto.Contracts.Data.Config.Host host, Lannoto.Contracts.Data.Config.BackupLocation restoreFromLocation, string path, DateTime timestamp, string password, bool encrypted, out List<Lannoto.Contracts.Data.FileLevelRestore.VirtualDiskInfo> virtualDisks, Lannoto.Contracts.Data.Config.HostType hostType)
        {
            // An empty list is the result unless one of the two listing paths below succeeds.
            virtualDisks = new List<Lannoto.Contracts.Data.FileLevelRestore.VirtualDiskInfo>();
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.LicenseProblem, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_307.ToString()));
                }

                // An encrypted backup with a blank or whitespace-only password falls back to the
                // master encryption key. A null password throws at Trim and is caught as
                // UnhandledException.
                if (encrypted && password.Trim().Equals(string.Empty))
                {
                    // Get encryption password from config
                    Lannoto.Contracts.Data.Config.MasterEncryptionKey key;
                    var result = this.ConfigGetMasterEncryptionKey(sessionToken, out key);

                    // Only an UnhandledException result aborts with code 398. Any other result
                    // goes on to read key.Key.
                    if (result.ReturnResult == AgentServiceReturnResult.UnhandledException)
                    {
                        throw new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_398.ToString());
                    }

                    // The master key replaces the blank password, and the replaced value is what
                    // both listing paths below use.
                    password = key.Key;
                }

                // A null host means the backup is read by this agent itself. A non-null host means
                // the listing is forwarded to that host's sub-agent.
                if (host == null)
                {
                    // Only network backup locations need preparing before they are read. Local or
                    // null locations skip this step.
                    if (restoreFromLocation != null && restoreFromLocation is Lannoto.Contracts.Data.Config.NetworkBackupLocation)
                    {
                        // A false result from preparing the location aborts with code 400 before
                        // any disk listing is attempted.
                        bool r = this.providerFactory.BackupLocationPoolManager.PrepareBackupLocation(this.providerFactory.DriveProvider, this.logProvider, restoreFromLocation, false);

                        if (!r)
                        {
                            throw new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_400.ToString());
                        }
                    }

                    // The last argument is true only when hostType is HyperV, so SCVMM and VMware
                    // backups are listed with false.
                    string[] internalVirtualDisks = this.providerFactory.ItemLevelRestoreProvider.ListVirtualDisks(path, timestamp, password, encrypted, hostType == Lannoto.Contracts.Data.Config.HostType.HyperV);

                    // The provider returns bare names. Each name becomes a VirtualDiskInfo with
                    // only Name set, for example two names give two entries in the same order.
                    virtualDisks.AddRange(internalVirtualDisks.Select(x => new Lannoto.Contracts.Data.FileLevelRestore.VirtualDiskInfo { Name = x }));
                }
                else
                {
                    // These two locals are filled inside the proxy callback, so they must exist
                    // before the connection is opened.
                    List<Lannoto.Contracts.Data.FileLevelRestore.VirtualDiskInfo> subAgentVirtualDisks = new List<Lannoto.Contracts.Data.FileLevelRestore.VirtualDiskInfo>();
                    SubAgentServiceReturn res = null;

                    // The sub-agent is reached at the host's address and authenticates with the
                    // host's stored token.
                    SubAgentServiceConnectionDetails connDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    // The sub-agent's listing runs inside the OpenConnection callback. Its list
                    // and its result come back through the captured locals rather than through a
                    // return value.
                    var proxy = new ProxyHelper<Lannoto.SubAgent.Interface.ISubAgentService>();
                    proxy.OpenConnection(connDetails, p =>
                    {
                        subAgentVirtualDisks = p.FileLevelRestoreListVirtualDisks(path, timestamp, password, encrypted, hostType, out res);
                    });

                    // A non-Success sub-agent result is turned into an exception so it reaches the
                    // catch below.
                    if (res.ReturnResult != SubAgentServiceReturnResult.Success)
                    {
                        // The message is the error code text, then the separator |^|, then the
                        // sub-agent's result. The receiving side can split on that separator to
                        // recover both parts.
                        throw new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_375.ToString() + "|^|" + res.ReturnResult);
                    }

                    // The sub-agent's list replaces the empty list created at the start only after
                    // its result has been confirmed as Success.
                    virtualDisks = subAgentVirtualDisks;
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                // Every failure in this method, including codes 398, 400 and 375 thrown above,
                // ends up wrapped inside code 127 as its inner exception.
                return Response.Map(AgentServiceReturnResult.UnhandledException, new Exception(LannotoErrorCode.ALTERR_AGENTSERVICE_127.ToString(), e));
            }
        }
    }
}
