/*
 * Carries out host-environment operations for a Hyper-V host by sending each one to a backup agent
 * service through a proxy, rather than querying the host itself. Nearly every method follows the
 * same path. It resolves connection details from the host's ManagedByBackupAgentId, or for a few
 * discovery calls builds them from address, credentials and token. It opens a connection through
 * the shared BackupAgentProxyHelper with a delegate that invokes one IBackupAgentService
 * operation, captures the ServiceReturn and any out value in locals, then throws an Exception
 * whose message is an ALTERR code followed by "|^|"-separated fields when the result is not
 * Success. IsWindows10 instead queries WMI on the target directly, and a closing block of members
 * throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Contracts.Data.Vmware;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using System.Reflection;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using VirtualMachineState = Lannoto.Vmb.SharedContracts.Data.HostManagement.VirtualMachineState;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using System.Linq;
using Lannoto.Base.Utilities.Networking;
using System.Management;

namespace Lannoto.Providers.HyperV
{
    /// <summary>
    /// Keeps no per-call state: its only fields are three readonly collaborators set in the
    /// constructor, and each method opens its own proxy connection, so no method depends on another
    /// having been called first.
    /// </summary>
    public class RemoteHyperVHostEnvironmentProvider : IHostEnvironmentProvider
    {
        /// <summary>
        /// Supplies connection details in two ways: it looks up a registered agent connection by
        /// ManagedByBackupAgentId, or it builds details from address, credentials and token for a
        /// host not yet tied to an agent.
        /// </summary>
        private readonly IConnectionManager connectionManager;
        /// <summary>
        /// Never null after construction, because a BlankLogProvider replaces a missing one, so the
        /// Trace calls below need no null check.
        /// </summary>
        private readonly ILogProvider logProvider;

        // Create the BackupAgentProxyHelper shared variable that we're going to
        // use when calling the BackupAgent API (we do proxy calls)
        private readonly BackupAgentProxyHelper<IBackupAgentService> backupAgentProxyHelper;

        /// <summary>
        /// connectionManager is required, while logProvider is optional and defaults to null.
        /// </summary>
        public RemoteHyperVHostEnvironmentProvider(IConnectionManager connectionManager,
            ILogProvider logProvider = null)
        {
            // Fails at construction because almost every method dereferences connectionManager
            // before doing anything else.
            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }
            this.connectionManager = connectionManager;

            // The null-coalescing fallback means callers that pass no logger still get a usable
            // object.
            this.logProvider = logProvider ?? new BlankLogProvider();

            // A single helper instance, typed to IBackupAgentService, serves every agent call this
            // provider makes.
            backupAgentProxyHelper = new BackupAgentProxyHelper<IBackupAgentService>(logProvider);
        }


        /// <summary>
        /// Confirms that the agent answers a TestConnection call and reports the host name from its
        /// reply. On success the management-server flag is true and the hypervisor flag false.
        /// failureReason is set once to FailedAuthentication and never changed, so any failure
        /// reaches the caller as an exception rather than through the out flags.
        /// </summary>
        public void TestHostConnection(HostBase host, ConnectionsToTest connectionsToTest,
            out bool successfulConnectionManagementServer, out bool successfulConnectionHypervisor, out FailedHostConnectionReason failureReason,
            out string hostName)
        {
            // C# requires every out parameter to be assigned before a normal return, and this is
            // the value callers see on success.
            failureReason = FailedHostConnectionReason.FailedAuthentication;

            // Uses only the agent-id lookup. Unlike GetHostName, it never builds details from
            // address and credentials, so a host without a registered connection stops at the
            // check below.
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            // A missing connection for the agent id is raised as error 001 with the host name as
            // its only field.
            if (connectionDetails == null)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001|^|{host.HostName}");
            }

            // When the host lists ports, the first one overrides the connection's ServerPort. For
            // example, HostPorts of [5986, 443] sets ServerPort to "5986". A null or empty list
            // leaves the looked-up port as it was.
            if (host.HostPorts != null && host.HostPorts.ToList().Count > 0)
            {
                connectionDetails.ServerPort = host.HostPorts.ToList()[0].ToString();
            }

            // Declared outside the delegate so the reply captured inside it can be read after
            // OpenConnection returns.
            ServiceReturn<BackupAgentTestConnectionResult> res = null;
            // Out parameters cannot be used inside an anonymous method, so the reply goes into the
            // captured local res and the hostName out value is assigned only after the call.
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.TestConnection();
                // Unlike the other methods, this check runs inside the delegate, so error 002
                // (host name, then result) is thrown from within OpenConnection and passes through
                // the helper on its way to the caller.
                if (res.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
                }
            });

            // The name comes from the agent's TestConnection reply, not from host.HostName, so it
            // reflects what the remote side reports about itself.
            hostName = res.ReturnData.HostName;
            successfulConnectionManagementServer = true;
            // Only the management-server connection is exercised here, and nothing in this method
            // sets the hypervisor flag to true.
            successfulConnectionHypervisor = false;
        }

        /// <summary>
        /// Asks the host's agent to test a network backup location, passing the host's
        /// authentication token together with the host and location. It returns nothing and reports
        /// failure only by throwing.
        /// </summary>
        public void TestNetworkLocationConnection(Host host, NetworkBackupLocation networkLocation)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            // Captures res in the delegate so the result can be checked after the connection call
            // has returned.
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.TestNetworkLocationConnection(host.AuthenticationToken, host, networkLocation);
                
            });

            // A non-Success result becomes error 003 carrying the host name and the result value,
            // the pattern most of the methods below also follow.
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Same flow as the network-location test, but for a server backup location.
        /// </summary>
        public void TestServerLocationConnection(Host host, ServerBackupLocation serverLocation)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.TestServerLocationConnection(host.AuthenticationToken, host, serverLocation);
            });

            // Error 004 carries only the result value, without the host name that the other test
            // errors include.
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004|^|" +
                                        $"{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Works even for a host not yet registered with an agent: with an empty
        /// ManagedByBackupAgentId, details are built from HostAddress, Credentials and
        /// AuthenticationToken. A Success result is not enough on its own, because the name
        /// returned must also be non-empty.
        /// </summary>
        public string GetHostName(HostBase host)
        {
            // Captured by the delegate so the agent's out value can reach this method. It starts
            // empty so that a missing name is caught by the emptiness check below.
            string hostName = string.Empty;
            IServiceConnectionDetails connectionDetails;
            if(string.IsNullOrEmpty(host.ManagedByBackupAgentId))
                connectionDetails = connectionManager.BuildConnectionDetails(host.HostAddress, host.Credentials, host.AuthenticationToken);
            else
                connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);

            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetHostName(out hostName);
            });

            // A failed agent call is raised as error 005 with the host name and the result.
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            // Example: a Success reply with hostName "" passes the result check, gets traced with
            // the address and label, and is then raised as error 006.
            if(string.IsNullOrEmpty(hostName))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Unable to retrieve Host Name for Host Address {host.HostAddress} and Host Label {host.HostLabel}");
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006|^|{host.HostName}");
            }

            return hostName;
        }

        /// <summary>
        /// Returns the agent's yes-or-no answer, choosing connection details the same way as
        /// GetHostName, either built from address and credentials or looked up by agent id.
        /// </summary>
        public bool IsAzureStackHci(HostBase host, bool throwOnError)
        {
            IServiceConnectionDetails connectionDetails;
            if (string.IsNullOrEmpty(host.ManagedByBackupAgentId))
                connectionDetails = connectionManager.BuildConnectionDetails(host.HostAddress, host.Credentials, host.AuthenticationToken);
            else
                connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);

            // ServiceReturn<bool> carries the answer in ReturnData, so no out variable is needed.
            ServiceReturn<bool> res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.IsAzureStackHci();
            });

            // Any non-Success result throws, here under code 005, the same code GetHostName uses
            // for its failed call.
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return res.ReturnData;
        }

        /// <summary>
        /// Fetches the cluster the host belongs to through its agent, choosing connection details
        /// the same way as GetHostName.
        /// </summary>
        public HostCluster GetCluster(HostBase host)
        {
            // The cast gives the var a type, the aliased shared-contracts HostCluster, so it can
            // receive the agent's out argument.
            var hostCluster = (HostCluster)null;
            IServiceConnectionDetails connectionDetails;
            if (string.IsNullOrEmpty(host.ManagedByBackupAgentId))
                connectionDetails = connectionManager.BuildConnectionDetails(host.HostAddress, host.Credentials, host.AuthenticationToken);
            else
                connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetCluster(host.AuthenticationToken, host, out hostCluster);
            });

            // Error 007 carries the host name and the result.
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return hostCluster;
        }

        /// <summary>
        /// Sends the queried host, its cluster peers and the summaries already known to the agent,
        /// which fills newInfrastructureSummaries through its out parameter.
        /// </summary>
        public List<InfrastructureSummary> GetInfrastructure(HostBase hostToQuery, List<HostBase> hostsInCluster, List<InfrastructureSummary> existingInfrastructureSummaries)
        {
            // An initial value only, since the agent's out argument replaces it inside the
            // delegate.
            var newInfrastructureSummaries = new List<InfrastructureSummary>();
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(hostToQuery.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetInfrastructure(hostToQuery.AuthenticationToken, hostToQuery, hostsInCluster, existingInfrastructureSummaries, out newInfrastructureSummaries);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                // Error 040 names the queried host rather than any of the cluster peers.
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_040|^|{hostToQuery.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            // ToList returns a fresh list, so a caller changing the result doesn't change the list
            // instance the agent call produced.
            return newInfrastructureSummaries.ToList();
        }

        /// <summary>
        /// Lists the virtual machines the agent reports for this host and returns them as a new
        /// List.
        /// </summary>
        public List<VirtualMachine> GetVirtualMachines(HostBase host)
        {
            // Typed as IEnumerable to match the agent's out parameter, and the empty list is
            // replaced by that out value.
            IEnumerable<VirtualMachine> virtualMachines = new List<VirtualMachine>();
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetVirtualMachines(host.AuthenticationToken, host, out virtualMachines);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return virtualMachines.ToList();
        }

        /// <summary>
        /// Asks the agent for the host's VM count directly instead of listing machines and counting
        /// them here.
        /// </summary>
        public int GetVirtualMachineCount(Host host)
        {
            // Zero is only the initial value, because the agent's out argument overwrites it.
            int vmCount = 0;
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetVirtualMachinesCount(host.AuthenticationToken, host, out vmCount);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return vmCount;
        }

        /// <summary>
        /// Scans hostsToCheck in list order, asking each host's agent for its VMs, and stops at the
        /// first host that holds a VM with the same VirtualMachineSystemId, returning that host
        /// through owningHost. An empty list returns false with owningHost null.
        /// </summary>
        public bool IsVirtualMachineOnAnotherHost(VirtualMachine vm, List<Host> hostsToCheck,
            out Host owningHost)
        {
            // Set before the loop so that the false path also leaves the out parameter assigned,
            // as C# requires.
            owningHost = null;
            foreach (Host otherHost in hostsToCheck)
            {
                IEnumerable<VirtualMachine> virtualMachines = new List<VirtualMachine>();
                // Every host in the list must have a registered agent connection, since only the
                // agent-id lookup is used.
                var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(otherHost.ManagedByBackupAgentId);
                ServiceReturn res = null;

                // The delegate captures this per-iteration local, so each pass queries the host of
                // that pass.
                Host otherHostForClosure = otherHost;

                backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
                {
                    res = serviceProxy.GetVirtualMachines(otherHostForClosure.AuthenticationToken, otherHostForClosure,
                        out virtualMachines);
                });

                // One failing host ends the whole scan with error 010, which names the VM being
                // looked for rather than the host that failed.
                if (res.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010|^|{vm.VirtualMachineName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
                }

                // Equals is called on each listed VM's own id, so a listed VM whose
                // VirtualMachineSystemId is null would throw NullReferenceException here.
                if (virtualMachines.Any(vmOnHost => vmOnHost.VirtualMachineSystemId.Equals(vm.VirtualMachineSystemId)))
                {
                    owningHost = otherHostForClosure;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the disks the agent finds for one VM.
        /// </summary>
        public List<VirtualDisk> GetVirtualDisks(HostBase host, VirtualMachine vm)
        {
            IEnumerable<VirtualDisk> discs = new List<VirtualDisk>();
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetVirtualDisks(host.AuthenticationToken, host, vm, out discs);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                // Error 011 names the VM rather than the host.
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011|^|{vm.VirtualMachineName}"
                                        + $"|^|{res.ReturnResult.ToString()}");
            }

            return discs.ToList();
        }

        /// <summary>
        /// Overload that locates disks from a VM configuration file path on the host rather than
        /// from a VM object, through a separate agent operation.
        /// </summary>
        public List<VirtualDisk> GetVirtualDisks(Host host, string configFilePath)
        {
            IEnumerable<VirtualDisk> discs = new List<VirtualDisk>();
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetVirtualDisksByConfigFilePath(host.AuthenticationToken, host, configFilePath, out discs);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                // Error 012 names the host, because no VM object is available in this overload.
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012|^|{host.HostName}"
                                        + $"|^|{res.ReturnResult.ToString()}");
            }

            return discs.ToList();
        }

        /// <summary>
        /// Reads the current state of one VM through the host's agent.
        /// </summary>
        public VirtualMachineState GetVirtualMachineState(HostBase host, VirtualMachine vm)
        {
            // Undefined is replaced by the agent's out value, so the caller sees Undefined only if
            // the agent reports it.
            var state = VirtualMachineState.Undefined;
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetVirtualMachineState(host.AuthenticationToken, host, vm, out state);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                // State, existence and power errors 013 through 017 and 043 all carry the VM name,
                // the host name and the result, in that order.
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013|^|{vm.VirtualMachineName}" +
                                        $"|^|{host.HostName}|^|{res.ReturnResult.ToString()}");
            }

            return state;
        }

        /// <summary>
        /// Returns the agent's answer on whether the VM is present on the host, and a failed call
        /// throws instead of returning false.
        /// </summary>
        public bool VirtualMachineExists(HostBase host, VirtualMachine vm)
        {
            bool exists = false;
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.VirtualMachineExists(host.AuthenticationToken, host, vm, out exists);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014|^|{vm.VirtualMachineName}" +
                                        $"|^|{host.HostName}|^|{res.ReturnResult.ToString()}");
            }

            return exists;
        }

        /// <summary>
        /// Requests a move to newState and returns nothing. The agent's result is the only
        /// feedback, and any non-Success result throws error 015.
        /// </summary>
        public void ChangeVirtualMachineState(HostBase host, VirtualMachine vm, VirtualMachineState newState)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.ChangeVirtualMachineState(host.AuthenticationToken, host, vm, newState);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015|^|{vm.VirtualMachineName}" +
                                        $"|^|{host.HostName}|^|{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Calls the agent's ShutdownVirtualMachine operation, which is separate from the
        /// GracefullyShutdownVirtualMachine operation used below.
        /// </summary>
        public void ShutDownVirtualMachine(HostBase host, VirtualMachine vm)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.ShutdownVirtualMachine(host.AuthenticationToken, host, vm);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016|^|{vm.VirtualMachineName}" +
                                        $"|^|{host.HostName}|^|{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Takes a Host rather than HostBase and calls the agent's graceful-shutdown operation, and
        /// its failures use code 043.
        /// </summary>
        public void GracefullyShutDownVirtualMachine(Host host, VirtualMachine vm)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GracefullyShutdownVirtualMachine(host.AuthenticationToken, host, vm);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_043|^|{vm.VirtualMachineName}" +
                                        $"|^|{host.HostName}|^|{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Removes the VM through the host's agent.
        /// </summary>
        public void DeleteVirtualMachine(HostBase host, VirtualMachine vm)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.DeleteVirtualMachine(host.AuthenticationToken, host, vm);
            }, timeoutType: ServiceTimeoutType.Long);

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017|^|{vm.VirtualMachineName}" +
                                        $"|^|{host.HostName}|^|{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Builds a Host object from an address and port through an agent. When
        /// managedByBackupAgentId is supplied, that agent's registered connection is reused;
        /// otherwise a direct connection to hostAddress is made.
        /// </summary>
        public Host GetHost(string hostAddress, string hostPort, Credential credential, string authenticationToken, string managedByBackupAgentId)
        {
            Host host = null;
            IServiceConnectionDetails connectionDetails;

            // Uses IsNullOrWhiteSpace where other methods use IsNullOrEmpty, so an id of "  "
            // counts as absent here and leads to the new details below.
            if (!string.IsNullOrWhiteSpace(managedByBackupAgentId))
            {
                connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(managedByBackupAgentId);
            }
            else
            {
                // The authentication token doubles as the connection Password. No port is set on
                // these details, because hostPort is passed only to the agent's GetHost operation.
                connectionDetails =
                    new BackupAgentConnectionDetails
                    {
                        ServerAddress = hostAddress,
                        Password = authenticationToken
                    };
            }

            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetHost(
                    authenticationToken,
                    hostAddress,
                    hostPort,
                    null,
                    out host);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                // Error 018 carries only the result, since no host name is known yet at this
                // point.
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018|^|{res.ReturnResult.ToString()}");
            }

            return host;
        }

        /// <summary>
        /// Returns the host's drives as local backup locations, passing true as the agent
        /// GetDriveList call's final argument.
        /// </summary>
        public List<LocalBackupLocation> GetLocalLocationList(HostBase host)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            // Starts null, so whatever the agent puts in its out argument, including null, is
            // returned unchanged.
            List<LocalBackupLocation> drives = null;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetDriveList(host.AuthenticationToken, host, out drives, true);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return drives;
        }

        /// <summary>
        /// Reports the status of a backup location on the host through its agent.
        /// </summary>
        public BackupLocationStatus GetLocationStatus(HostBase host, BackupLocation backupLocation)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            BackupLocationStatus driveStatus = null;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetLocationStatus(host.AuthenticationToken, host, backupLocation, out driveStatus);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return driveStatus;
        }

        /// <summary>
        /// Network-location counterpart of GetLocationStatus, with failures reported as error 021.
        /// </summary>
        public NetworkLocationStatus GetNetworkLocationStatus(HostBase host, NetworkBackupLocation networkLocation)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            NetworkLocationStatus networkLocationStatus = null;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetNetworkLocationStatus(host.AuthenticationToken, host, networkLocation, out networkLocationStatus);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return networkLocationStatus;
        }

        /// <summary>
        /// Server-location counterpart of GetLocationStatus, with failures reported as error 022.
        /// </summary>
        public ServerLocationStatus GetServerLocationStatus(HostBase host, ServerBackupLocation serverLocation)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServerLocationStatus serverLocationStatus = null;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetServerLocationStatus(host.AuthenticationToken, host, serverLocation, out serverLocationStatus);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return serverLocationStatus;
        }

        /// <summary>
        /// Removes a share by name on the host, and the share name itself is not included in error
        /// 025.
        /// </summary>
        public void DeleteShare(Host host, string shareName)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.DeleteShare(host.AuthenticationToken, host, shareName);
            });
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Removes the share associated with a local backup location, and failures raise error 026.
        /// </summary>
        public void DeleteDriveShare(Host host, LocalBackupLocation location)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.DeleteDriveShare(host.AuthenticationToken, host, location);
            });
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Deletes every listed path in a single agent call, so failure is reported for the batch
        /// as a whole.
        /// </summary>
        public void DeleteFiles(HostBase host, List<string> fileLocations)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.DeleteFiles(host.AuthenticationToken, host, fileLocations);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                // Error 039 carries the number of paths instead of the host name: for three paths
                // the first field is 3.
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_039|^|{fileLocations.Count}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }
        }

        /// <summary>
        /// Returns the dictionary the agent fills in, or null if the agent's out value is null,
        /// since the local starts null.
        /// </summary>
        public Dictionary<string, string> GetShareNames(Host host)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            Dictionary<string, string> shareNames = null;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetShareNames(host.AuthenticationToken, host, out shareNames);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return shareNames;
        }

        /// <summary>
        /// The initial On value is only a placeholder; the agent's out value replaces it.
        /// </summary>
        public AutomountStatus CheckAutomountStatus(HostBase host)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            AutomountStatus status = AutomountStatus.On;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.CheckAutomountStatus(host.AuthenticationToken, host, out status);
            });

            // Error 028 carries the host name and the result.
            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return status;
        }

        /// <summary>
        /// Returns the agent's merged flag for the VM, and false is only the initial value.
        /// </summary>
        public bool CheckSnapshotMergeStatus(HostBase host, VirtualMachineBase vm)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            bool merged = false;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.CheckSnapshotMergeStatus(host.AuthenticationToken, host, vm, out merged);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return merged;
        }

        /// <summary>
        /// Returns the agent's flag for whether incremental backup is enabled on the VM, and a
        /// failed call throws error 030 instead of returning false.
        /// </summary>
        public bool IsIncrementalBackupEnabled(HostBase host, VirtualMachineBase vm)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            bool enabled = false;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.IsIncrementalBackupEnabled(host.AuthenticationToken, host, vm, out enabled);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return enabled;
        }

        /// <summary>
        /// Asks the agent about the given drive letter as a restore location, returning its flag.
        /// </summary>
        public bool CheckForMappedDriveRestoreLocation(HostBase host, String driveLetter)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            bool enabled = false;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.CheckForMappedDriveRestoreLocation(host.AuthenticationToken, host, driveLetter, out enabled);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return enabled;
        }

        /// <summary>
        /// Sends all file paths in one call and returns the list the agent places in its out
        /// argument.
        /// </summary>
        public List<string> CheckFileExistStatus(HostBase host, IEnumerable<string> files)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            List<String> nonExistingFiles = new List<string>();
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.CheckFileExistStatus(host.AuthenticationToken, host, files, out nonExistingFiles);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return nonExistingFiles;
        }

        /// <summary>
        /// Checks a folder path on the host itself, not on the machine running this code.
        /// </summary>
        public bool FolderExists(HostBase host, string folderLocation)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            bool folderExists = false;

            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.FolderExists(host.AuthenticationToken, host, folderLocation, out folderExists);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_041|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return folderExists;
        }

        /// <summary>
        /// File counterpart of FolderExists, with failures reported as error 033.
        /// </summary>
        public bool FileExists(Host host, string fileLocation)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            bool fileExists = false;

            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.FileExists(host.AuthenticationToken, host, fileLocation, out fileExists);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return fileExists;
        }

        /// <summary>
        /// Lists files under path, passing allowedFileExtensions to the agent as given.
        /// </summary>
        public List<LannotoFileInfo> GetFileList(Host host, string path, List<string> allowedFileExtensions)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            List<LannotoFileInfo> fileList = new List<LannotoFileInfo>();

            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetFileList(host.AuthenticationToken, host, path, allowedFileExtensions, out fileList);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return fileList;
        }

        /// <summary>
        /// Passes folder and filePattern to the agent, which returns matching file paths; failures
        /// are reported as error 042.
        /// </summary>
        public List<string> GetFilePatternRecursive(Host host, string folder, string filePattern)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            List<String> fileList = new List<string>();

            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetFilePatternRecursive(host.AuthenticationToken, host, folder, filePattern, out fileList);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_042|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return fileList;
        }

        /// <summary>
        /// Creates folderName under parentPath on the host. It returns true every time it returns
        /// at all, because failures arrive only as exceptions, so callers learn about an invalid
        /// name or an existing folder from the out flags.
        /// </summary>
        public bool CreateNewDirectory(HostBase host, string parentPath, string folderName, out string newFolderPath,
            out bool invalidFolderName, out bool folderAlreadyExists)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            // Out parameters cannot be captured by the delegate, so the agent writes into these
            // temporaries, which are copied to the outs after the call.
            string tempNewFolderPath = "";
            bool tempinvalidFolderName = false;
            bool tempfolderAlreadyExists = false;

            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.CreateNewDirectory(host.AuthenticationToken, host, parentPath, folderName,
                    out tempNewFolderPath, out tempinvalidFolderName, out tempfolderAlreadyExists);
            });

            // The copies happen before the result check, so the outs take the agent's values
            // before any exception is thrown.
            newFolderPath = tempNewFolderPath;
            invalidFolderName = tempinvalidFolderName;
            folderAlreadyExists = tempfolderAlreadyExists;

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return true;
        }

        /// <summary>
        /// Lists the subdirectories of directoryPath, passing ignoreHiddenOrSystem to the agent
        /// unchanged.
        /// </summary>
        public List<LannotoDirectoryInfo> GetSubDirectories(HostBase host, string directoryPath, bool ignoreHiddenOrSystem)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            List<LannotoDirectoryInfo> subDirectories = new List<LannotoDirectoryInfo>();

            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetSubDirectories(host.AuthenticationToken, host, directoryPath,
                    ignoreHiddenOrSystem, out subDirectories);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return subDirectories;
        }

        /// <summary>
        /// Chooses connection details the same way as GetHostName, so it also works for hosts
        /// without an agent id.
        /// </summary>
        public HostOperatingSystemType GetOperatingSystem(HostBase host)
        {
            // Unknown is replaced by the agent's out value.
            var operatingSystemType = HostOperatingSystemType.Unknown;
            var connectionDetails = string.IsNullOrEmpty(host.ManagedByBackupAgentId) ? connectionManager.BuildConnectionDetails(host.HostAddress,
                host.Credentials, host.AuthenticationToken) : connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetOperatingSystem(host.AuthenticationToken, host, out operatingSystemType);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                // Error 037 is shared with GetOsVersion and GetMaxConfigurationSupportedVersion,
                // so the code alone doesn't show which query failed.
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }


            return operatingSystemType;
        }

        /// <summary>
        /// Gets operating system details from the agent, choosing connection details by agent id or
        /// by address and credentials like GetOperatingSystem.
        /// </summary>
        public (string version, string name, string releaseId) GetOsVersion(HostBase host)
        {
            (string Caption, string Version, string Architecture) envInfo = new(string.Empty, string.Empty, string.Empty);
            // Same choice of connection details as GetOperatingSystem.
            var connectionDetails = string.IsNullOrEmpty(host.ManagedByBackupAgentId) ? connectionManager.BuildConnectionDetails(host.HostAddress,
                host.Credentials, host.AuthenticationToken) : connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetOsVersion(host.AuthenticationToken, host, out envInfo);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }


            return envInfo;
        }

        /// <summary>
        /// Returns the version string the agent reports, and the empty string is only the initial
        /// value.
        /// </summary>
        public string GetMaxConfigurationSupportedVersion(HostBase host)
        {
            string configurationVersion = string.Empty;
            var connectionDetails = string.IsNullOrEmpty(host.ManagedByBackupAgentId) ? connectionManager.BuildConnectionDetails(host.HostAddress,
                host.Credentials, host.AuthenticationToken) : connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetMaxConfigurationSupportedVersion(host.AuthenticationToken, host, out configurationVersion);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }


            return configurationVersion;
        }

        /// <summary>
        /// The one method here that bypasses the backup agent: it connects to WMI on hostAddress
        /// and returns true only when Win32_OperatingSystem reports a Version starting with "10.0"
        /// and ProductType 1, the workstation type. Windows 10 and 11 clients both report 10.0, so
        /// both pass. A 10.0 server, whose ProductType is 3, does not.
        /// </summary>
        public bool IsWindows10(string hostAddress, string username, string password)
        {
            ConnectionOptions connectionOptions = new ConnectionOptions();
            // Impersonate lets the remote WMI provider act with the caller's identity or the
            // supplied credentials.
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;

            // WMI rejects explicit credentials on a local connection, so username and password are
            // set only when hostAddress is not a local address.
            if (!NetworkingUtilities.IsLocalIpAddress(hostAddress))
            {
                connectionOptions.Username = username;
                connectionOptions.Password = password;
            }

            // The scope path is two backslashes, then hostAddress, then the root\CIMV2 namespace.
            // Connect throws if the host cannot be reached or refuses the credentials.
            var scope = new ManagementScope(@"\\" + hostAddress + @"\root\CIMV2", connectionOptions);
            scope.Connect();

            var q = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
            var searcher = new ManagementObjectSearcher(scope, q);
            // Each searcher.Get() call runs the query again, and First() throws
            // InvalidOperationException if no instance comes back.
            var version = searcher.Get().OfType<ManagementObject>().Select(o => o.GetPropertyValue("Version")).First().ToString();
            // ProductType arrives boxed as a uint, its WMI type, so the direct cast is needed
            // before comparing it with 1.
            var productType = searcher.Get().OfType<ManagementObject>().Select(o => (uint)o.GetPropertyValue("ProductType")).First();

            // Example: Version "10.0.19045" with ProductType 1 gives true, while "6.3.9600" gives
            // false whatever the product type.
            bool isWindows10Or11Client = version.StartsWith("10.0") && productType == 1;

            return isWindows10Or11Client;
        }

        /// <summary>
        /// Returns the core count the agent reports for the host.
        /// </summary>
        public int GetNumberOfCores(Host host)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            // The -1 is only an initial value, because the agent's out argument replaces it.
            int numberOfCores = -1;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetNumberOfCores(host.AuthenticationToken, host, out numberOfCores);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_038|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return numberOfCores;

        }

        /// <summary>
        /// Asks the agent for one free port between startRange and endRange, chosen at random when
        /// randomize is true. The 0 below is only the initial value.
        /// </summary>
        public int GetOpenPort(Host host, int startRange, int endRange, bool randomize)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            int openPort = 0;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetOpenPort(host.AuthenticationToken, host, startRange, endRange, randomize, out openPort);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                // Error 038 is shared by GetNumberOfCores, GetOpenPort, GetOpenPorts and
                // GetHostExternalIdentifier.
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_038|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return openPort;

        }

        /// <summary>
        /// Returns every free port the agent finds in the range, starting from null so that a null
        /// out value is passed straight through.
        /// </summary>
        public List<int> GetOpenPorts(HostBase host, int startRange, int endRange)
        {
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            List<int> openPorts = null;
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetOpenPorts(host.AuthenticationToken, host, startRange, endRange, out openPorts);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_038|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return openPorts;
        }

        /// <summary>
        /// Traces the attempt before connecting, then returns the identifier object the agent fills
        /// in.
        /// </summary>
        public HostExternalIdentifier GetHostExternalIdentifier(HostBase host)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Attemptng to get host identifiers for HYPER-V host {host.HostName} via RemoteHyperVHostEnvironmentProvider");
            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            // This instance is replaced by the agent's out value and does not survive the call.
            HostExternalIdentifier hostExternalIdentifier = new HostExternalIdentifier();
            ServiceReturn res = null;
            backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
            {
                res = serviceProxy.GetHostExternalIdentifier(host.AuthenticationToken, host, out hostExternalIdentifier);
            });

            if (res.ReturnResult != ServiceReturnResult.Success)
            {
                throw new Exception($"ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_038|^|{host.HostName}" +
                                        $"|^|{res.ReturnResult.ToString()}");
            }

            return hostExternalIdentifier;
        }

        // The backup agent service has no operation for the members below, so they cannot be
        // carried out on a remote Hyper-V host; they run only through the local provider on the
        // host itself.

        public List<Host> GetHostsInCluster(HostCluster cluster)
        {
            // Thrown without reading the argument or opening any connection, so even a null
            // cluster gets NotSupportedException.
            throw new NotSupportedException();
        }

        public List<string> GetHostDatastores(HostBase host)
        {
            // Callers must handle NotSupportedException here, because no agent call is attempted.
            throw new NotSupportedException();
        }

        public Dictionary<HostBase, List<string>> GetHostsDatastores(List<HostBase> hosts)
        {
            // Thrown before the hosts list is looked at, whatever its contents.
            throw new NotSupportedException();
        }

        public Dictionary<string, List<VirtualMachine>> GetHostsVirtualMachines(HostBase host)
        {
            // No connection is resolved for the host, so no agent is contacted.
            throw new NotSupportedException();
        }

        public string GetVirtualMachineClusterNode(string managedByBackupAgentId, string targetVirtualMachineSystemId)
        {
            // Rejected even though an agent id is passed in, because no agent operation is made.
            throw new NotSupportedException();
        }

        public List<VirtualMachineSnapshot> GetVirtualMachineSnapshots(HostBase host, VirtualMachineBase vm)
        {
            // Snapshot listing always throws from this provider.
            throw new NotSupportedException();
        }

        public bool VssSupported(Host host, VirtualMachine vm, out Vss.NotSupportedReason notSupportedReason)
        {
            // notSupportedReason is never assigned, which C# allows because the method can only
            // end by throwing.
            throw new NotSupportedException();
        }

        public void SetParentHardDisk(string childPath, string parentPath)
        {
            // Takes only file paths and no host or agent id, so this provider has nothing to
            // resolve a connection from.
            throw new NotSupportedException();
        }

        public string GetParentHardDisk(string vhdPath)
        {
            // Like SetParentHardDisk, receives a path without any host.
            throw new NotSupportedException();
        }

        public DateTime GetLastBootupDateTime()
        {
            // Takes no arguments at all, so there is no host to route to.
            throw new NotSupportedException();
        }

        public DateTime GetLastStateChangeDateTime(string vmId)
        {
            // Receives only a VM id, with no host to choose an agent connection.
            throw new NotSupportedException();
        }

        public DateTime GetLastConfigChangeDateTime(string vmId)
        {
            // Same shape as GetLastStateChangeDateTime, and it always throws.
            throw new NotSupportedException();
        }

        public bool IsVmOnCurrentNode(string vmName)
        {
            // Receives only a VM name, and with no host the current node cannot be determined
            // through an agent.
            throw new NotSupportedException();
        }

        public TimeSpan GetVmProcessUptime(string vmId)
        {
            // VM id only, so no connection is resolved and the call always throws.
            throw new NotSupportedException();
        }

        public string GetDriveHardwareInfo(string driveLetter)
        {
            // Receives a drive letter without a host, and always throws.
            throw new NotSupportedException();
        }

        public string GetMemoryHardwareInfo()
        {
            // Parameterless, so no host is involved, and it always throws.
            throw new NotSupportedException();
        }

        public List<string> GetSharedDiskPathsForVm(string vmId)
        {
            // VM id only, so no agent is contacted and the call always throws.
            throw new NotSupportedException();
        }

        public bool IsVmReplicaDestination(string vmId)
        {
            // VM id only, so no agent is contacted and the call always throws.
            throw new NotSupportedException();
        }

        public System.Collections.IList GetSystemLogEvents(string eventId, DateTime dateFrom)
        {
            // Receives an event id and start time without any host, so it always throws.
            throw new NotSupportedException();
        }
    }
}
