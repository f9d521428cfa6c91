/*
 * Dispatches host-environment queries and operations to the provider for each hypervisor type:
 * Hyper-V, VMware or Proxmox. Each method switches on host.HostType and calls a provider from
 * providerFactory. For Proxmox it instead opens an SSH-backed EnvironmentOpera built from the
 * host's address, first port and password credentials. Methods with out parameters set them to
 * defaults before the try block, so callers still get defined values when an Error result comes
 * back. Any exception is caught and returned as an Error ServiceReturn wrapping a code-tagged
 * exception. Methods that take a sessionToken check VerifySessionToken first and return
 * UserNotAllowed without touching any provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;

using Lannoto.Common.Encryption;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Ssh;
using Lannoto.Providers.SblStore;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Services.BackupAgent.Interface;
using VirtualMachineBase = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Hyper-V asks the locator for the node currently running the VM and reads disks from that
        /// node. VMware and Proxmox read disks from the host as passed.
        /// </summary>
        public ServiceReturn GetVirtualMachineDisks(HostBase host, VirtualMachine virtualMachine, out List<VirtualDisk> disks)
        {
            // On any error path the caller receives this empty list unless a provider had already
            // assigned one.
            disks = new List<VirtualDisk>();

            try
            {
                switch (host.HostType)
                {
                    case HostType.HyperV:
                        // Only the local parameter is reassigned, so the caller's host variable
                        // still refers to the object it passed in. The trailing true is forwarded
                        // unchanged to the locator.
                        host = this.providerFactory.VirtualMachineLocatorProvider.GetNodeWhereVmIsRunning(host.ID, virtualMachine.VirtualMachineSystemId, virtualMachine.ID, true);
                        disks = this.providerFactory.GetHyperVRemoteEnvironmentProvider(this.logProvider).GetVirtualDisks(host, virtualMachine);
                        break;
                    case HostType.VMWare:
                        disks = this.providerFactory.GetVmwareHostEnvironmentProvider(this.logProvider).GetVirtualDisks(host, virtualMachine);
                        break;
                    case HostType.Proxmox:
                        // The cast throws if Credentials is not a UserAccountCredential, and the
                        // catch reports that as error 120. The first entry of HostPorts is used as
                        // the SSH port, and an empty list yields the element type's default value.
                        var userAccountCredsToUseAsSsh = (UserAccountCredential)host.Credentials;
                        // The using block disposes the EnvironmentOpera as soon as the disk list
                        // has been read, so each call opens a new connection.
                        using (var proxmoxManager = new EnvironmentOpera(
                            new Renci.SshNet.PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), userAccountCredsToUseAsSsh.Username, userAccountCredsToUseAsSsh.Password),
                            OperaHelper.ProxmoxOptions))
                          {
                              disks = proxmoxManager.GetVirtualDisks(host, virtualMachine);
                        }
                        break;
                      default:
                        // Any other host type lands here and is reported through the catch as
                        // error 120.
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_120", ex));
            }
        }

        /// <summary>
        /// Success only means the test ran without an unhandled exception. Whether each connection
        /// worked is reported in the out flags and failureReason, so callers must check those
        /// rather than the result.
        /// </summary>
        public ServiceReturn TestHostConnection(HostBase host, ConnectionsToTest connectionsToTest,
            out bool successfulConnectionManagementConsole,
            out bool successfulConnectionHypervisor,
            out FailedHostConnectionReason failureReason,
            out string hostName,
            bool skipFullValidation = false)
        {
            // Defaults mean "not connected, no reason". These values remain if an exception
            // escapes before a provider sets them.
            hostName = string.Empty;
            successfulConnectionManagementConsole = false;
            successfulConnectionHypervisor = false;
            failureReason = FailedHostConnectionReason.None;

            try
            {
                switch (host.HostType)
                {
                    case HostType.HyperV:
                        this.providerFactory.GetHyperVRemoteEnvironmentProvider(this.logProvider).TestHostConnection(host, connectionsToTest, out successfulConnectionManagementConsole, out successfulConnectionHypervisor, out failureReason, out hostName);
                        break;
                    case HostType.VMWare:
                        this.providerFactory.GetVmwareHostEnvironmentProvider(this.logProvider).TestHostConnection(host, connectionsToTest, out successfulConnectionManagementConsole, out successfulConnectionHypervisor, out failureReason, out hostName);

                    // For VMware hosts managed by a backup agent, the agent is also tested after
                    // the direct test. An agent failure overrides the hypervisor flag to false
                    // even if the direct test succeeded. The management console flag is left as
                    // the provider set it.
                    if (!string.IsNullOrWhiteSpace(host.ManagedByBackupAgentId))
                    {
                        // This value is set only inside the proxy callback. If the callback does
                        // not run, the check below throws, and the inner catch treats that as an
                        // agent failure.
                        ServiceReturn<BackupAgentTestConnectionResult> serviceReturn = null;

                        try
                        {
                            IServiceConnectionDetails connectionDetails =
                              this.connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);

                            // OpenConnection receives the connection details looked up by the
                            // agent id and runs the lambda against the proxy, which captures the
                            // agent's TestConnection result.
                            this.backupAgentProxyHelper.OpenConnection(connectionDetails, (proxy) =>
                            {
                                serviceReturn = proxy.TestConnection();
                            });

                            // Any result other than Success counts as the managing agent being
                            // unreachable.
                            if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                            {
                                successfulConnectionHypervisor = false;
                                failureReason = FailedHostConnectionReason.FailToConnectManagingAgent;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Agent errors are logged and absorbed here rather than rethrown, so
                            // the method still returns Success with the failure expressed in the
                            // out values.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Test Connection Failed to Backup Agent", ex);

                            successfulConnectionHypervisor = false;
                            failureReason = FailedHostConnectionReason.FailToConnectManagingAgent;
                        }
                    }
                        break;
                    case HostType.Proxmox:
                        // A failed cast is caught by the outer handler and reported as error 121.
                        var userAccountCredsToUseAsSsh = (UserAccountCredential)host.Credentials;
                      Guid sblInstallationStoreId;
                      // The SBL installation store id is read from config before the SSH session
                      // opens. The unit of work is disposed straight after that single read, even
                      // though it is opened with readonlyMode false.
                      using (var configUow = this.providerFactory.Config.GetConfigUow(readonlyMode: false))
                        {
                            sblInstallationStoreId = SblCommonHelper.GetSblInstallationStoreId(configUow);
                        }
                        // Example of the two flags passed below: None gives true, true;
                        // ManagementConsoleOnly gives false, false; any other value gives false,
                        // true.
                        using (var proxmoxManager = new EnvironmentOpera(
                                                                        new Renci.SshNet.PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), userAccountCredsToUseAsSsh.Username, userAccountCredsToUseAsSsh.Password),
                                                                        OperaHelper.ProxmoxOptions))
                        {
                            // Passing the ManagementConsoleHost-only test skips the plugin (SBL
                            // package) check; None tests the host directly (as AgentService.HostConnectivity).
                            proxmoxManager.TestHostConnection(host,
                                                              sblInstallationStoreId,
                                                              connectionsToTest == ConnectionsToTest.None,
                                                              connectionsToTest != ConnectionsToTest.ManagementConsoleOnly,
                                                              out successfulConnectionManagementConsole,
                                                              out successfulConnectionHypervisor,
                                                              out failureReason,
                                                              out hostName,
                                                              SshCommandProfile.ReasonableSync);
                        }
                        break;                      
                    default:
                        // Unknown host types are reported through the catch as error 121.
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_121", ex));
            }
        }

        /// <summary>
        /// Only the session token is verified. hostId is passed unchecked to the summary provider,
        /// which does the count.
        /// </summary>
        public ServiceReturn GetVirtualMachineCount(string sessionToken, string hostId, out int count)
        {
            count = 0;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.UserNotAllowed, new Exception("ALTERR_AGENTSERVICE_302"));
                }
                
                count = this.providerFactory.VirtualMachineSummaryProvider.CountAll(hostId);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_122", ex));
            }
        }

        /// <summary>
        /// Returns the count inside the ServiceReturn&lt;int&gt; rather than through an out
        /// parameter. It uses a read-only config unit of work that is disposed before the result is
        /// built.
        /// </summary>
        public ServiceReturn<int> GetVirtualMachineWithCdpCount(string sessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map<int>(ServiceReturnResult.UserNotAllowed, new Exception("ALTERR_AGENTSERVICE_577"));
                }

                int countOfVmsWithCdp;
                using (IConfigUow configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    countOfVmsWithCdp = configUow.VirtualMachines.GetVirtualMachineWithCdpCount();
                }

                return Response.MapSuccess<int>(countOfVmsWithCdp);
            }
            catch (Exception ex)
            {
                return Response.Map<int>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_HE_001", ex));
            }
        }

        /// <summary>
        /// Hyper-V is rejected with NotSupportedException, which surfaces as error 123. For
        /// Proxmox, host.HostName is used exactly as supplied, unlike GetProxmoxFleecingStorage,
        /// which fills it in when empty.
        /// </summary>
        public ServiceReturn GetHostDatastores(HostBase host, out List<String> datastores)
        {
            datastores = new List<String>();

            try
            {                
                switch (host.HostType)
                {
                    case HostType.HyperV:
                        throw new NotSupportedException();
                    case HostType.VMWare:
                        datastores = this.providerFactory.GetVmwareHostEnvironmentProvider(this.logProvider).GetHostDatastores(host);
                        break;
                    case HostType.Proxmox:
                        var userAccountCredsToUseAsSsh = (UserAccountCredential)host.Credentials;
                        using (var proxmoxManager = new EnvironmentOpera(
                                                    new Renci.SshNet.PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), userAccountCredsToUseAsSsh.Username, userAccountCredsToUseAsSsh.Password),
                                                    OperaHelper.ProxmoxOptions))
                        {
                            datastores = proxmoxManager.GetHostDatastores(host);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_123", ex));
            }
        }

        /// <summary>
        /// Accepts Proxmox hosts only; any other type becomes error 123, the same code
        /// GetHostDatastores uses. The storage list comes from the same GetHostDatastores call on
        /// the Proxmox manager.
        /// </summary>
        public ServiceReturn GetProxmoxFleecingStorage(HostBase host, out List<String> fleecingStorages)
        {
            fleecingStorages = new List<string>();

            try
            {
                if (host.HostType != HostType.Proxmox)
                {
                    throw new NotSupportedException("Host type: " + host.HostType.ToString());
                }

                var userAccountCredsToUseAsSsh = (UserAccountCredential)host.Credentials;
                using (var proxmoxManager = new EnvironmentOpera(new Renci.SshNet.PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), userAccountCredsToUseAsSsh.Username, userAccountCredsToUseAsSsh.Password), OperaHelper.ProxmoxOptions))
                {
                    // When HostName is empty, it is resolved from the cluster and written back
                    // onto the caller's host object, so that object is changed by this call.
                    if (string.IsNullOrEmpty(host.HostName))
                    {
                        // The host address is reduced to a name or IP, which is then matched
                        // against each node's address or name. Example: an address that resolves
                        // to a node's name matches that node through the HostName comparison.
                        var hostNameOrIp = proxmoxManager.GetHostNameFromFQDNorIP(host.HostAddress);
                        // The node list is fetched with the ReasonableSync SSH profile. If no node
                        // matches, FirstOrDefault returns null, and the next line's dereference is
                        // caught as error 123.
                        var nodes = proxmoxManager.GetClusterNodesOrStandaloneNode(SshCommandProfile.ReasonableSync).Hosts.FirstOrDefault(h => h.HostAddress == hostNameOrIp || h.HostName == hostNameOrIp);
                        host.HostName = nodes.HostName; //this needs to be proxmox-host-name
                    }
                    //since this is examine running proxmox-host-name IS used
                    fleecingStorages = proxmoxManager.GetHostDatastores(host);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_123", ex));
            }
        }

        // We don't really need bulk/hosts related methods for Proxmox
        // in Agent right now, since in MC and hence on Console side only VMware is affected.
        // So we don't bundle this to a new Get008 version and just add a separate Proxmox-related method for now.
        // But it's implemented in a way that it can be "easily" (id est at least without changing the existing GetVmwareHostsDatastores api method)
        // added to Get008 in the future, if needed.
        public ServiceReturn GetHostsDatastores(out Dictionary<HostBase, List<string>> hostsDatastores)
        {
            // Starts empty so the caller never sees null. It is replaced only after both per-type
            // lookups have finished.
            hostsDatastores = new Dictionary<HostBase, List<string>>();

            try
            {
                List<HostBase> vmwarehosts;
                List<HostBase> proxmoxhosts;

                // VMware and Proxmox host lists are read in one read-only unit of work, and their
                // materialized copies are used after it is disposed. The two true flags are
                // forwarded to GetHostDetailsOnly unchanged.
                using (IConfigUow configUow = this.providerFactory.Config.GetConfigUow(readonlyMode: true))
                {
                    vmwarehosts = configUow.Hosts.GetHostDetailsOnly(HostType.VMWare, true, true).ToList();
                    proxmoxhosts = configUow.Hosts.GetHostDetailsOnly(HostType.Proxmox, true, true).ToList();
                }

                // VMware
                GetVMwareHostsDatastores(vmwarehosts, out var vmwareHostDatastores);

                // Proxmox
                GetProxmoxHostsDatastores(proxmoxhosts, out var proxmoxHostDatastores);

                // Neither helper's ServiceReturn is checked. If the VMware helper fails it leaves
                // its map null, so Concat throws and the catch reports error 429. ToDictionary
                // also throws if the same host key appears in both maps.
                hostsDatastores = vmwareHostDatastores.Concat(proxmoxHostDatastores).ToDictionary(x => x.Key, x => x.Value);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "GetHostsDatastores failed", ex);
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_429", ex));
            }
        }

        /// <summary>
        /// Every host must be VMware, and an empty list passes the check. The whole list goes to
        /// the provider in a single call, which returns the per-host map.
        /// </summary>
        private ServiceReturn GetVMwareHostsDatastores(List<HostBase> hosts, out Dictionary<HostBase, List<string>> hostsDatastores)
        {
            // Stays null on any failure, so callers that ignore the returned ServiceReturn receive
            // a null map.
            hostsDatastores = null;

            try
            {
                if (hosts.Any(h => h.HostType != HostType.VMWare))
                {
                    throw new NotSupportedException();
                }

                hostsDatastores = this.providerFactory.GetVmwareHostEnvironmentProvider(this.logProvider).GetHostsDatastores(hosts);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_429", ex));
            }
        }

        /// <summary>
        /// Calls GetHostDatastores once per host. Because that method catches its own exceptions, a
        /// failing host is still added, with an empty list.
        /// </summary>
        public ServiceReturn GetProxmoxHostsDatastores(List<HostBase> hosts, out Dictionary<HostBase, List<string>> hostsDatastores)
        {
            hostsDatastores = new Dictionary<HostBase, List<string>>();
            // With an empty host list this fresh ServiceReturn is what gets returned, since the
            // loop never replaces it.
            var result = new ServiceReturn();

            try
            {
                if (hosts.Any(h => h.HostType != HostType.Proxmox))
                {
                    throw new NotSupportedException();
                }

                foreach (var host in hosts)
                {
                    var hostDatastoresResult = new List<string>();
                    // The result is overwritten on every iteration, so only the last host's
                    // outcome is returned. Example: host A fails and host B succeeds, giving
                    // Success with A mapped to an empty list.
                    result = GetHostDatastores(host, out hostDatastoresResult);
                    // Add throws if the same host key is added twice, and the catch reports that
                    // as error 429 after logging.
                    hostsDatastores.Add(host, hostDatastoresResult);
                }

                return result;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "GetProxmoxHostsDatastores failed", ex);
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_429", ex));
            }
        }

        /// <summary>
        /// Only VMware is handled, through the vSphere provider's vCenter lookup. Hyper-V throws
        /// NotSupportedException, and every other type, including Proxmox, throws
        /// ArgumentOutOfRangeException, all reported as error 433.
        /// </summary>
        public ServiceReturn GetManagementServerAddress(HostBase host, out string managementServerAddress)
        {
            managementServerAddress = String.Empty;
            try
            {
                switch (host.HostType)
                {
                    case HostType.HyperV:
                        throw new NotSupportedException();
                    case HostType.VMWare:
                        managementServerAddress = this.providerFactory.VSphereEnvironmentProvider.GetVCenterAddress(host);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_433", ex));
            }
        }

        /// <summary>
        /// Only VMware hosts can be discovered, through the vSphere provider. On any error the out
        /// list stays null rather than empty, and the method returns error 124.
        /// </summary>
        public ServiceReturn DiscoverEnvironment(HostBase host, out List<Host> hosts)
        {
            hosts = null;
            try
            {
                switch (host.HostType)
                {
                    case HostType.HyperV:
                        throw new NotSupportedException();
                    case HostType.VMWare:
                        hosts = this.providerFactory.VSphereEnvironmentProvider.DiscoverVCenterEnvironment(host);
                        break;
                    default:
                        {
                            throw new ArgumentOutOfRangeException("hostType");
                        }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_124", ex));
            }
        }

        /// <summary>
        /// The session token is checked before anything else. Only Hyper-V and VMware deletions are
        /// routed; every other host type is reported as error 435.
        /// </summary>
        public ServiceReturn DeleteVirtualMachine(string sessionToken, Host host, VirtualMachine virtualMachine)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.UserNotAllowed, new Exception("ALTERR_AGENTSERVICE_434"));
                }
                
                switch (host.HostType)
                {
                    case HostType.HyperV:
                        this.providerFactory.GetHyperVRemoteEnvironmentProvider(this.logProvider).DeleteVirtualMachine(host, virtualMachine);
                        break;
                    case HostType.VMWare:
                        this.providerFactory.GetVmwareHostEnvironmentProvider(this.logProvider).DeleteVirtualMachine(host, virtualMachine);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_435", ex));
            }
        }

        /// <summary>
        /// Only the host id and VM system id are supplied by the caller. The host is loaded from
        /// config, and exists stays false on every error path.
        /// </summary>
        public ServiceReturn SnapshotExists(string sessionToken, string hostId, string vmSystemId, out bool exists)
        {
            exists = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.UserNotAllowed, new Exception("ALTERR_AGENTSERVICE_441"));
                }

                HostBase host;

                // A read-only unit of work is enough here because the host is only looked up, and
                // it is disposed before any provider call.
                using (IConfigUow configUow = this.providerFactory.Config.GetConfigUow(readonlyMode: true))
                {
                    host = configUow.Hosts.GetBase(hostId);
                }

                // An unknown hostId yields null, which is turned into an exception and reported as
                // error 442.
                if (host == null)
                {
                    throw new ArgumentNullException("host");
                }

                switch (host.HostType)
                {
                    case HostType.HyperV:
                        throw new NotSupportedException();
                    case HostType.VMWare:
                        // The provider receives a VirtualMachine carrying only the system id, so
                        // the snapshot check cannot depend on any other VM property.
                        exists = this.providerFactory.VSphereEnvironmentProvider.SnapshotExists(host, new VirtualMachine() { VirtualMachineSystemId = vmSystemId });
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_442", ex));
            }
        }
    }
}
