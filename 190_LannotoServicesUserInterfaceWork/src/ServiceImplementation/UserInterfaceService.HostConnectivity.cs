/*
 * Host connectivity operations for the user-interface service: updating, soft-deleting and
 * deleting host records, testing connections and credentials, running virtual machine discovery,
 * installing the backup agent, and answering cluster and datastore questions about a host. Most
 * methods follow one pattern. They open a proxy with ServiceAgent.Use, call one or more remote
 * operations with Session.Instance.SessionToken, and copy the ServiceReturn and out values into
 * locals captured by the lambda. After the proxy block ends they pass the ServiceReturn to
 * ValidateCall. Some methods instead run their body through HostIssue.TriggerOperation with a
 * second argument, and HostMapper converts between the Dto.HostBrief, Host, HostDei and
 * HostCluster shapes that the remote operations expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Exception = System.Exception;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostImage = Lannoto.Contracts.Data.SystemManagement.HostImage;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using ServiceReturn = Lannoto.Contracts.Data.Services.ServiceReturn;
using Dto = Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Reads the Hyper-V host addresses and host name through
        /// HostUtilities.GetHyperVHostAddress and maps both into one HostAddresses value. The work
        /// runs inside HostIssue.TriggerOperation with string.Empty as its second argument.
        /// </summary>
        public HostAddresses GetMachineAddress()
        {
            return HostIssue.TriggerOperation(() =>
            {
                // Both values are filled by the out parameters of the next call and handed
                // together to HostMapper.Map, so they come from the same lookup.
                HostAddresses hostTypeAddresses;
                string hostName;
                HostUtilities.GetHyperVHostAddress(out hostTypeAddresses, out hostName);

                return HostMapper.Map(hostTypeAddresses, hostName);
            }, string.Empty);
        }

        /// <summary>
        /// Removes hosts, choosing the remote operation by how many ids are given. hostIds must
        /// hold at least one id: with an empty list Count() is 0, the single-host branch runs, and
        /// First() throws InvalidOperationException.
        /// </summary>
        public void DeleteHost(List<string> hostIds, List<string> clusterIds)
        {
            ServiceReturn result = null;
            bool success;

            // In some occasions, such as when removing a cluster, we need to go for hosts and clusters together, otherwise not all data that we need to remove from DB will be removed.
            ServiceAgent.Use(serviceProxy =>
            {
                // With two or more ids, the batch ConfigDeleteHosts receives both id lists. With
                // exactly one id, ConfigDeleteHost receives only that id and clusterIds is not
                // sent. Example: hostIds ["a", "b"] goes to the batch call, while hostIds ["a"]
                // goes to the single call whatever clusterIds holds.
                result = hostIds.Count() > 1
                    ? serviceProxy.ConfigDeleteHosts(Session.Instance.SessionToken, hostIds, clusterIds, out success)
                    : serviceProxy.ConfigDeleteHost(Session.Instance.SessionToken, hostIds.First(), out success);
            });

            // The ServiceReturn from whichever delete ran is checked once here, outside the proxy
            // block.
            ValidateCall(result, string.Empty, Session.Instance.SessionToken, true);
        }

        /// <summary>
        /// Marks a host as removed rather than issuing a delete: the full host is read, flagged
        /// Removed and written back through ConfigUpdateHosts.
        /// </summary>
        public HostDei SoftDeleteHost(string hostId)
        {
            ServiceReturn query = null;
            ServiceReturn result = null;
            bool success;

            // First grab the entire host
            ServiceAgent.Use(serviceProxy =>
            {
                // The update below only runs when this read reports Success, so a failed read
                // writes nothing.
                query = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostId, true, out Host host);
                if (query.ReturnResult == ServiceReturnResult.Success)
                {
                    // Two mapping steps, each with a null second argument: Host to an intermediate
                    // shape, then that to HostDei. The HostDei carries the stored values, so only
                    // Removed changes before the write.
                    var hostDei = HostMapper.Map(HostMapper.Map(host, null), null);
                    hostDei.Removed = true;
                    result = serviceProxy.ConfigUpdateHosts(Session.Instance.SessionToken, new List<HostDei> { hostDei }, out success);
                }
            });
            // Only the read's ServiceReturn is validated here.
            ValidateCall(query, string.Empty, Session.Instance.SessionToken, true);

            // ReturnData is cast with as, so anything that is not a HostDei, null included, yields
            // a new empty HostDei rather than null.
            return query.ReturnData as HostDei ?? new HostDei();
        }

        /// <summary>
        /// Saves an edited host in one of two ways, depending on UseManagementServerConnection, and
        /// returns the same hostBrief instance it was given.
        /// </summary>
        public Dto.HostBrief UpdateHost(Dto.HostBrief hostBrief)
        {
            ServiceReturn result = null;
            bool updateSuccess;
            // One-element name filter for the re-read after saving; only the regular-host path
            // uses it.
            var pushNotifications = new List<string> { hostBrief.HostName };

            ServiceAgent.Use(serviceProxy =>
            {
                // On this path the host record itself is not written; the edited connection fields
                // are saved on the host's cluster instead.
                if (hostBrief.UseManagementServerConnection)
                {
                    // Grab host cluster
                    if (serviceProxy.ConfigGetCluster(Session.Instance.SessionToken, hostBrief.ClusterId, out HostCluster hostCluster, false)
                            .ReturnResult == ServiceReturnResult.Success
                        && hostCluster != null)
                    {
                        // The cluster is mapped from its stored state, then its ports, domain,
                        // username, password and SSO address are overwritten from the brief. If
                        // the cluster read fails or returns null, nothing is saved and result
                        // stays null.
                        var hostClusterDei = HostMapper.MapCluster(hostCluster);
                        hostClusterDei.ClusterPorts = hostBrief.HostPorts;
                        hostClusterDei.Domain = hostBrief.Domain;
                        hostClusterDei.Username = hostBrief.Username;
                        hostClusterDei.Password = hostBrief.Password;
                        hostClusterDei.SsoAddress = hostBrief.SsoAddress;

                        result = serviceProxy.ConfigUpdateCluster(Session.Instance.SessionToken, hostClusterDei, out updateSuccess);
                    }
                }
                else
                {
                    // Regular host, grab host dei and save
                    var hostDei = HostMapper.Map(hostBrief);
                    // The update's ServiceReturn is kept for validation below. The re-read that
                    // follows runs whether or not this update succeeded.
                    result = serviceProxy.ConfigUpdateHosts(Session.Instance.SessionToken, new List<HostDei> { hostDei }, out updateSuccess);

                    // Grab the host dei again and push to config.txt
                    if (serviceProxy.ConfigGetHostsByNames(
                                    Session.Instance.SessionToken,
                                    out IEnumerable<Host> hosts,
                                    pushNotifications,
                                    false, false)
                            .ReturnResult == ServiceReturnResult.Success)
                    {
                        // Sends every host returned for the brief's name to NotifyHostPushed. This
                        // only happens when ConfigGetHostsByNames reports Success, and its
                        // ServiceReturn is not kept.
                        serviceProxy.NotifyHostPushed(
                            Session.Instance.SessionToken, hosts.ToList());
                    }
                }
            });

            // result is null when the cluster path found no cluster, so validation is skipped in
            // that case.
            if (result != null)
            {
                ValidateCall(result, string.Empty, Session.Instance.SessionToken, true);
            }

            return hostBrief;
        }

        /// <summary>
        /// Saves the host through ConfigUpdateHostAddress, then re-reads it by name and pushes it,
        /// as UpdateHost does for regular hosts.
        /// </summary>
        public HostDei UpdateHostAddress(Dto.HostBrief hostBrief)
        {
            ServiceReturn result = null;
            bool updateSuccess;
            var pushNotifications = new List<string> { hostBrief.HostName };

            ServiceAgent.Use(serviceProxy =>
            {
                var hostDei = HostMapper.Map(hostBrief);
                // The brief is mapped to a full HostDei, and the remote operation receives that
                // whole record.
                result = serviceProxy.ConfigUpdateHostAddress(Session.Instance.SessionToken, hostDei, out updateSuccess);

                // Grab the host dei again and push to config.txt
                if (serviceProxy.ConfigGetHostsByNames(
                                Session.Instance.SessionToken,
                                out IEnumerable<Host> hosts,
                                pushNotifications,
                                false, false)
                        .ReturnResult == ServiceReturnResult.Success)
                {
                    // Runs after the address update regardless of its outcome, and only when the
                    // name lookup reports Success.
                    serviceProxy.NotifyHostPushed(
                        Session.Instance.SessionToken, hosts.ToList());
                }
            });
            // Validation covers the address update only; the results of the re-read and the push
            // are not checked.
            ValidateCall(result, string.Empty, Session.Instance.SessionToken, true);

            return null;
        }


        /// <summary>
        /// Changes a host's label by reading the stored host, editing the label on a HostBrief copy
        /// and writing it back. All other stored fields are sent back as they were read.
        /// </summary>
        public void UpdateHostLabel(string hostId, string newLabel)
        {
            ServiceReturn updateRequest = null;
            bool updatedHost;

            // grab host and set labels
            ServiceAgent.Use(serviceProxy =>
            {
                // The Host is mapped to a HostBrief to set the label, then back to a HostDei for
                // ConfigUpdateHosts.
                var spReturn = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostId, true, out Host host);
                if (spReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    var hostBrief = HostMapper.Map(host);
                    hostBrief.HostLabel = newLabel;
                    updateRequest = serviceProxy.ConfigUpdateHosts(Session.Instance.SessionToken, new List<HostDei> { HostMapper.Map(hostBrief) }, out updatedHost);
                    // Leaves the proxy lambda, so the failure mapping below only runs when the
                    // host read did not succeed.
                    return;
                }
                // On a failed read, a failure response is built with error code
                // ALTERR_USERINTERFACESERVICE_055, the read's result, page-alert display and error
                // severity, passing logProvider and the method name. updateRequest stays null.
                ResponseMapper.MapFail<EmptyResponse>("ALTERR_USERINTERFACESERVICE_055", spReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, System.Reflection.MethodBase.GetCurrentMethod().Name, spReturn);
            });

            // Only an attempted update is validated; a failed read reaches this point with
            // updateRequest null.
            if (updateRequest != null)
            {
                ValidateCall(updateRequest, string.Empty, Session.Instance.SessionToken, false);
            }
        }

        /// <summary>
        /// Runs virtual machine discovery for the given hosts and returns the keys of any reported
        /// errors, in the order SortedList keeps them. The ErrorMessage values are dropped, and
        /// with no error list the result is empty.
        /// </summary>
        public List<string> DiscoverHostVirtualMachines(List<string> hostIds, bool isManuallyTriggered)
        {
            var errors = new List<string>();
            ServiceReturn result = null;
            SortedList<string, ErrorMessage> errorList = null;

            ServiceAgent.Use(serviceProxy =>
            {
                // The hosts are flagged as in discovery just before the remote call, and the flag
                // is cleared right after it returns.
                HostIssue.DiscoveryInProgress(hostIds, true);

                // Passes true along with the isManuallyTriggered flag; errorList comes back as an
                // out value.
                result = serviceProxy.DiscoverAndInsertVirtualMachines(Session.Instance.SessionToken,
                    hostIds,
                    out errorList,
                    true,
                    isManuallyTriggered);

                HostIssue.DiscoveryInProgress(hostIds, false);
            });

            // The discovery result is validated before the error keys are gathered.
            ValidateCall(result, string.Empty, Session.Instance.SessionToken, false);

            if (errorList != null)
            {
                // Example: an error list keyed "h2" and "h1" yields ["h1", "h2"], because
                // SortedList orders its keys with the default string comparer.
                errors.AddRange(errorList.Keys);
            }

            return errors;
        }

        /// <summary>
        /// Tests the connection status of a host already known, using the brief mapped to the host
        /// shape. The response comes from the out parameter and is returned as it is, possibly
        /// null.
        /// </summary>
        public HostConnectionResponse TestExistingHostConnectionStatus(Dto.HostBrief hostBrief)
        {
            ServiceReturn connectionResult = null;
            HostConnectionResponse hostConnection = null;

            ServiceAgent.Use(serviceProxy =>
            {
                connectionResult = serviceProxy.TestMachineConnectionStatus(Session.Instance.SessionToken,
                        HostMapper.MapHost(hostBrief),
                            out hostConnection);
            });

            // ValidateCall is reached only on a non-Success result; a successful test returns
            // straight away.
            if (connectionResult.ReturnResult != ServiceReturnResult.Success)
                ValidateCall(connectionResult, string.Empty, Session.Instance.SessionToken, false);

            return hostConnection;
        }

        /// <summary>
        /// Checks that the backup agent can be reached for a host. As side effects, it fills in
        /// hostBrief's operating system type and Azure Stack HCI flag.
        /// </summary>
        public bool BackupAgentTest(Dto.HostBrief hostBrief)
        {
            ServiceReturn backupAgentTest = null;
            string authenticationToken = null;

            ServiceAgent.Use(serviceProxy =>
            {
                // Credentials are used when the host has no managing agent id, or when both
                // username and password are present; otherwise the agent is tested by its id.
                // Example: agent id "a1" with username "u" and a blank password takes the agent-id
                // branch, while agent id "a1" with both credentials set authenticates.
                if (string.IsNullOrWhiteSpace(hostBrief.ManagedByBackupAgentId) || (!string.IsNullOrWhiteSpace(hostBrief.Username) && !string.IsNullOrWhiteSpace(hostBrief.Password)))
                {
                    backupAgentTest = serviceProxy.Authenticate(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), out authenticationToken);
                }
                else
                {
                    authenticationToken = hostBrief.AuthenticationToken;
                    backupAgentTest = serviceProxy.TestBackupAgentConnection(Session.Instance.SessionToken, hostBrief.ManagedByBackupAgentId);
                }

                // The operating system type is looked up only while it is still NotSet and the
                // host already has an Id. On a non-Success result the brief keeps NotSet.
                if (hostBrief.HostOperatingSystemType == (int)HostOperatingSystemType.NotSet && !string.IsNullOrEmpty(hostBrief.Id))
                {
                    var hostOperatingSystemServiceReturn = serviceProxy.GetHostOperatingSystemType(Session.Instance.SessionToken, hostBrief.Id);
                    if (hostOperatingSystemServiceReturn.ReturnResult == ServiceReturnResult.Success)
                    {
                        hostBrief.HostOperatingSystemType = (int)hostOperatingSystemServiceReturn.ReturnData;
                    }
                }

                // Uses the brief as updated above, so a newly found operating system type is
                // included in the HCI query.
                var hciServiceReturn = serviceProxy.IsAzureStackHci(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief));
                if (hciServiceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    hostBrief.IsAzureStackHci = (bool)hciServiceReturn.ReturnData;
                }
            });

            // Only the agent test decides the result; the operating system and HCI lookups never
            // change it.
            return backupAgentTest != null && backupAgentTest.ReturnResult == ServiceReturnResult.Success;
        }

        /// <summary>
        /// Tests a machine connection and, when checkExistence is set, also whether the agent is
        /// installed and whether the machine is already registered.
        /// </summary>
        public bool BackupAgentConnectionCheck(Dto.HostBrief hostBrief, bool checkExistence)
        {
            ServiceReturn connectionResult = null;
            HostConnectionResponse hostConnectionResponse = null;
            bool agentAlreadyInstalled = false;
            ServiceReturn existsResult = null;
            Dictionary<int, Host> existingHosts = null;
            bool isWindows10 = false;

            ServiceAgent.Use(serviceProxy =>
            {
                // Each later step either overwrites connectionResult or depends on it, so the
                // final return reflects the last step that ran.
                connectionResult = serviceProxy.TestConnectionToMachine(Session.Instance.SessionToken, hostBrief.HostAddress,
                    hostBrief.Username, hostBrief.Password, hostBrief.Domain, out hostConnectionResponse);

                if (connectionResult.ReturnResult == ServiceReturnResult.Success && checkExistence)
                {
                    // Replaces the connection result, so a successful connection followed by a
                    // failed agent check returns false.
                    connectionResult = serviceProxy.IsAgentInstalled(Session.Instance.SessionToken, hostBrief.HostAddress,
                        hostBrief.Username, hostBrief.Password, hostBrief.Domain, out agentAlreadyInstalled);

                    if (connectionResult.ReturnResult == ServiceReturnResult.Success && !agentAlreadyInstalled)
                    {
                        // Runs only when the agent is not yet installed. The lookup key is the
                        // machine name reported by the connection test, not the brief's address.
                        existsResult = serviceProxy.ConfigHostExists(Session.Instance.SessionToken, new List<string> { hostConnectionResponse.MachineName }, out existingHosts);
                    }
                }

                if (hostBrief.HostOperatingSystemType == (int)HostOperatingSystemType.NotSet && hostBrief.HostType == 1)
                {
                    var isWindows10Action = serviceProxy.IsWindows10(
                        Session.Instance.SessionToken, (Vmb.SharedContracts.Data.Config.HostType)hostBrief.HostType,
                        hostBrief.HostAddress, $@"{hostBrief.Domain}\{hostBrief.Username}", hostBrief.Password);

                    if (isWindows10Action.ReturnResult == ServiceReturnResult.Fail)
                    {
                        isWindows10 = false;
                        // Leaves the proxy lambda only; the registration check below still runs.
                        return;
                    }

                    isWindows10 = (bool)isWindows10Action.ReturnData;
                }
            });

            // The machine is already registered under another host
            if (existsResult != null && existsResult.ReturnResult == ServiceReturnResult.Success
                && existingHosts != null && existingHosts.Values.Any(x => x.ID != hostBrief.Id))
            {
                // Example: the machine name "SRV1" is registered under host ID "h2" while the
                // brief's Id is "h1", so the method returns false even though the connection
                // worked. If the agent was already installed, existsResult stays null and this
                // check is skipped.
                return false;
            }

            // Example: the connection and agent check both succeed and the agent is already
            // installed, so no registration lookup ran and the result is true.
            return connectionResult != null && connectionResult.ReturnResult == ServiceReturnResult.Success;
        }

        /// <summary>
        /// Tests the machine connection with the brief's address and credentials inside
        /// HostIssue.TriggerOperation.
        /// </summary>
        public bool VirtualHostConnectionCheck(Dto.HostBrief hostBrief)
        {
            HostIssue.TriggerOperation(() =>
            {
                var connectionResult = ServiceAgent.Use(serviceProxy =>
                {
                    HostConnectionResponse hostConnection;
                    var connection = serviceProxy.TestConnectionToMachine(Session.Instance.SessionToken, hostBrief.HostAddress, hostBrief.Username, hostBrief.Password, hostBrief.Domain, out hostConnection);
                    // The anonymous object carries the ServiceReturn and the out
                    // HostConnectionResponse together out of the proxy lambda.
                    return new
                    {
                        Result = connection,
                        HostConnection = hostConnection
                    };
                });
            }, false);

            return false;

        }

        /// <summary>
        /// Runs the same three-step check as BackupAgentConnectionCheck inside
        /// HostIssue.TriggerOperation. Here each remote operation gets its own ServiceAgent.Use
        /// call and returns its ServiceReturn directly.
        /// </summary>
        public HostBrief HostConnectionCheck(Dto.HostBrief hostBrief, bool checkExistence)
        {
            bool agentAlreadyInstalled = false;
            bool isWindows10 = false;
            HostIssue.TriggerOperation(() =>
            {
                HostConnectionResponse hostConnectionResponse = null;
                // hostConnectionResponse is captured so the registration lookup below can use the
                // machine name it reports.
                var connectionResult = ServiceAgent.Use(serviceProxy =>
                    serviceProxy.TestConnectionToMachine(Session.Instance.SessionToken, hostBrief.HostAddress,
                        hostBrief.Username, hostBrief.Password, hostBrief.Domain, out hostConnectionResponse));

                if (connectionResult.ReturnResult == ServiceReturnResult.Success && checkExistence)
                {
                    // Replaces the first result, so the registration lookup only runs after both
                    // the connection and the agent checks succeed.
                    connectionResult = ServiceAgent.Use(serviceProxy =>
                        serviceProxy.IsAgentInstalled(Session.Instance.SessionToken, hostBrief.HostAddress,
                            hostBrief.Username, hostBrief.Password, hostBrief.Domain, out agentAlreadyInstalled));

                    if (connectionResult.ReturnResult == ServiceReturnResult.Success && !agentAlreadyInstalled)
                    {
                        var existsResult = ServiceAgent.Use(serviceProxy =>
                                serviceProxy.ConfigHostExists(Session.Instance.SessionToken, new List<string> { hostConnectionResponse.MachineName }, out Dictionary<int, Host> existingHosts));
                    }
                }

                // Compares the brief's host type with the mapped hypervisor constant, then maps
                // the brief's type back for the IsWindows10 call.
                if (hostBrief.HostOperatingSystemType == (int)HostOperatingSystemType.NotSet && hostBrief.HostType == HostTypeMapper.Map(Constants.HOST_TYPE_HYPERVISOR))
                {
                    var isWindows10Action = ServiceAgent.Use(serviceProxy => serviceProxy.IsWindows10(
                        Session.Instance.SessionToken, HostTypeMapper.Map(hostBrief.HostType),
                        hostBrief.HostAddress, $@"{hostBrief.Domain}\{hostBrief.Username}", hostBrief.Password));

                    // On a Fail result isWindows10 stays false and ReturnData is not cast to bool.
                    if (isWindows10Action.ReturnResult == ServiceReturnResult.Fail)
                    {
                        isWindows10 = false;
                    }
                    else
                    {
                        isWindows10 = (bool)isWindows10Action.ReturnData;
                    }
                }
            }, false);

            return null;

        }

        /// <summary>
        /// Same as TestConnection, with checkHostName set to false.
        /// </summary>
        public void TestConnectionCommandLine(Dto.HostBrief hostBrief, HostBrief returnedBrief, bool updateTypeAndHostName)
        {
            TestConnection(hostBrief, returnedBrief, updateTypeAndHostName, false);
        }

        /// <summary>
        /// Runs a combined connection test and writes the discovered host type into returnedBrief,
        /// plus the host name when updateTypeAndHostName is set. A non-Success test throws instead
        /// of returning.
        /// </summary>
        public void TestConnection(Dto.HostBrief hostBrief, HostBrief returnedBrief, bool updateTypeAndHostName, bool checkHostName = true)
        {
            ServiceReturn connectionResult = null;
            bool successfulConnectionManagementServer = false;
            bool successfulConnectionHypervisor = false;
            FailedHostConnectionReason failedConnection;
            string hostName = null;

            // Chooses which connections to test. The backup agent is tested only when the managing
            // agent id equals the host address. The management server and agent port are tested
            // together whenever the brief uses a management server connection, and the hypervisor
            // for host types 2, 3, 4 and 7.
            var connectionsToTest = new ConnectionsToTest
            {
                ShouldTestBackupAgentConnection = hostBrief.ManagedByBackupAgentId == hostBrief.HostAddress,
                ShouldTestManagementServerConnection = hostBrief.UseManagementServerConnection,
                ShouldTestBackupAgentPort = hostBrief.UseManagementServerConnection,
                ShouldTestHypervisorConnection = hostBrief.HostType == 2 || hostBrief.HostType == 3 || hostBrief.HostType == 4 || hostBrief.HostType == 7
            };

            // Trigger connection test
            ServiceAgent.Use(serviceProxy =>
            {
                // Two success flags, a failure reason and the host name come back as out values;
                // only the flags and the host name are read below.
                connectionResult = serviceProxy.TestHostConnection(
                    Session.Instance.SessionToken,
                    HostMapper.MapHost(hostBrief),
                    connectionsToTest,
                    out successfulConnectionManagementServer,
                    out successfulConnectionHypervisor,
                    out failedConnection,
                    out hostName);
            });

            // The exception message is the name of the ReturnResult value.
            if (connectionResult.ReturnResult != ServiceReturnResult.Success) throw new LannotoFrontendServiceException(connectionResult.ReturnResult.ToString());

            // This is just so we can get the ReferenceText and enum value, if any
            if (connectionResult.References.Any())
            {
                // Only the first reference is used. Its value becomes the host type, from which
                // the label and the TypeIndicator category are looked up.
                var hostReference = connectionResult.References.First();
                returnedBrief.HostType = hostReference;
                returnedBrief.HostTypeLabel = HostTypeMapper.MapDescription(returnedBrief.HostType);
                returnedBrief.HostTypeCategory = HostType.TypeIndicator[returnedBrief.HostType];
            }

            //Currently four different cases below that differ based on what the test is actually done against and success status.
            if (successfulConnectionManagementServer)
            {
                // What lands in returnedBrief depends only on the hypervisor result. With
                // updateTypeAndHostName set, the host name always comes from the test, and the
                // type becomes HOST_TYPE_NA whenever the hypervisor test failed. Example:
                // management server success with hypervisor failure sets the name and replaces the
                // type taken from the reference.
                if (successfulConnectionHypervisor) //Management Server Success, Hypervisor Success
                {
                    if (updateTypeAndHostName)
                    {
                        returnedBrief.HostName = hostName;
                    }
                }
                else //Management Server Success, Hypervisor Fail
                {
                    if (updateTypeAndHostName)
                    {
                        returnedBrief.HostName = hostName;
                        // Overrides the type set from the reference above, because the hypervisor
                        // could not be reached.
                        returnedBrief.HostType = HostTypeMapper.Map(Constants.HOST_TYPE_NA);
                    }
                }
            }
            else
            {
                if (successfulConnectionHypervisor) //Management Server Fail, Hypervisor Success
                {
                    if (updateTypeAndHostName)
                    {
                        returnedBrief.HostName = hostName;
                    }
                }
                else //Management Server Fail, Hypervisor Fail
                {
                    if (updateTypeAndHostName)
                    {
                        returnedBrief.HostName = hostName;
                        // Same outcome as the management-server-success branch: the name comes
                        // from the test and the type is set to HOST_TYPE_NA.
                        returnedBrief.HostType = HostTypeMapper.Map(Constants.HOST_TYPE_NA);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the service for the management server address of the brief's host; the address
        /// comes back as an out value into managementServerAddress.
        /// </summary>
        public HostBrief ResolveHostNames(Dto.HostBrief hostBrief)
        {
            var managementServerAddress = String.Empty;
            ServiceReturn result = null;

            ServiceAgent.Use(serviceProxy =>
            {
                result = serviceProxy.GetManagementServerAddress(Session.Instance.SessionToken,
                    HostMapper.MapHost(hostBrief), out managementServerAddress);
            });

            return null;
        }

        /// <summary>
        /// Inside HostIssue.TriggerOperation, datastores by role are read and validated first. Then
        /// the backup agent is installed on the brief's address with its credentials and Id.
        /// </summary>
        public bool InstallAgent(Dto.HostBrief hostBrief)
        {
            HostIssue.TriggerOperation(() =>
            {
                var storeAction = ServiceAgent.Use(serviceProxy => serviceProxy.GetDataStoresByRole(Session.Instance.SessionToken));
                // Validated with true before the install is attempted; the install call follows
                // only if ValidateCall returns.
                ValidateCall(storeAction, string.Empty, Session.Instance.SessionToken, true);

                // Install the sub agent to any HOST desired hosts
                bool cancelled;

                var failToInstallAgentDescription = new OperationCancelledReason();

                // Passes an empty string where the command-line variant passes a username;
                // cancelled and the failure description come back as out values.
                var installAction = ServiceAgent.Use(serviceProxy =>
                    serviceProxy.InstallBackupAgent(Session.Instance.SessionToken, hostBrief.HostAddress, hostBrief.Domain,
                        hostBrief.Username, hostBrief.Password, out cancelled, "", hostBrief.Id,
                        out failToInstallAgentDescription));

                ValidateCall(installAction, string.Empty, Session.Instance.SessionToken, true);
            }, false);
            return false;
        }

        public string RequestHighestSubAgentVersion(Dto.HostBrief hostBrief)
        {
            return null;
        }

        /// <summary>
        /// Asks the service whether the sub agent on the brief's host is current and returns the
        /// out flag, which starts as false.
        /// </summary>
        public bool IsSubAgentUpToDate(Dto.HostBrief hostBrief)
        {
            ServiceReturn versionResult = null;
            bool upToDate = false;

            ServiceAgent.Use(serviceProxy =>
            {
                versionResult = serviceProxy.IsSubAgentUpToDate(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), out upToDate);
            });

            // Validated before the flag is returned.
            ValidateCall(versionResult, string.Empty, Session.Instance.SessionToken, false);

            return upToDate;
        }


        /// <summary>
        /// Restarts the VMware management agent on the brief's host inside
        /// HostIssue.TriggerOperation, then validates the restart's ServiceReturn.
        /// </summary>
        public bool RestartVMwareManagementAgent(Dto.HostBrief hostBrief)
        {
            var edition = HostIssue.TriggerOperation(() =>
            {
                var result = ServiceAgent.Use(serviceProxy =>
                {
                    bool restarted;
                    var restartResult = serviceProxy.RestartVMwareManagementAgent(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), out restarted);
                    // The anonymous object carries the ServiceReturn and the out restarted flag
                    // out of the proxy lambda.
                    return new
                    {
                        Result = restartResult,
                        Restarted = restarted
                    };
                });

                ValidateCall(result.Result, string.Empty, Session.Instance.SessionToken, false);

            }, true);

            return true;
        }



        /// <summary>
        /// Installs the backup agent once and reports the outcome as an InstallFeedback holding the
        /// host address, the cancellation flag and the cancel reason.
        /// </summary>
        public InstallFeedback InstallBackupAgentNoFallback(Dto.HostBrief hostBrief)
        {
            ServiceReturn installResult = null;
            bool cancelled = false;
            // This default reason, and cancelled as false, are what the feedback carries if the
            // proxy lambda does not assign them.
            OperationCancelledReason failedInstall = new OperationCancelledReason();

            ServiceAgent.Use(serviceProxy =>
            {
                installResult = serviceProxy.InstallBackupAgent(Session.Instance.SessionToken, hostBrief.HostAddress,
                    hostBrief.Domain, hostBrief.Username,
                    hostBrief.Password, out cancelled, "", hostBrief.Id, out failedInstall);
            });

            // Validated before the feedback is built, with an empty string in the token position.
            ValidateCall(installResult, string.Empty, string.Empty, false);

            return new InstallFeedback()
            {
                HostAddress = hostBrief.HostAddress,
                InstallCancelReason = failedInstall,
                InstallCancelled = cancelled
            };
        }

        /// <summary>
        /// Like InstallBackupAgentNoFallback, but forwards the given username to InstallBackupAgent
        /// and runs inside HostIssue.TriggerOperation with a null InstallFeedback as its second
        /// argument.
        /// </summary>
        public InstallFeedback InstallBackupAgentNoFallbackCommandLine(Dto.HostBrief hostBrief, string username)
        {
            InstallFeedback installFeedback = null;
            installFeedback = HostIssue.TriggerOperation(() =>
            {
                var installResult = ServiceAgent.Use(serviceProxy =>
                {
                    bool cancelled;
                    var failedInstall = new OperationCancelledReason();
                    var installStatus = serviceProxy.InstallBackupAgent(Session.Instance.SessionToken,
                            hostBrief.HostAddress, hostBrief.Domain, hostBrief.Username,
                            hostBrief.Password, out cancelled, username, hostBrief.Id, out failedInstall);

                    // Validation happens inside the proxy lambda, before the outcome is packed.
                    ValidateCall(installStatus, string.Empty, string.Empty, false);

                    // The anonymous object carries the result, the out values and the address out
                    // of the proxy lambda, so the feedback can be built outside it.
                    return new
                    {
                        Result = installStatus,
                        Cancelled = cancelled,
                        FailedInstall = failedInstall,
                        HostAddress = hostBrief.HostAddress
                    };
                });

                return new InstallFeedback()
                {
                    HostAddress = installResult.HostAddress,
                    InstallCancelReason = installResult.FailedInstall,
                    InstallCancelled = installResult.Cancelled
                };

            }, (InstallFeedback)null);

            return installFeedback;
        }

        /// <summary>
        /// Asks ConfigHostExists about the brief's host name inside HostIssue.TriggerOperation; the
        /// matching hosts come back in an out dictionary.
        /// </summary>
        public bool DoesHostNameExist(Dto.HostBrief hostBrief)
        {
            HostIssue.TriggerOperation(() =>
            {
                var hostExists = ServiceAgent.Use(serviceProxy =>
                    serviceProxy.ConfigHostExists(Session.Instance.SessionToken, new List<string> { hostBrief.HostName }, out Dictionary<int, Host> customMap));
            }, false);

            return false;
        }

        /// <summary>
        /// Same query as DoesHostNameExist, but with the brief's Id as the single lookup key.
        /// </summary>
        public bool DoesHostIdExist(Dto.HostBrief hostBrief)
        {
            HostIssue.TriggerOperation(() =>
            {
                var hostExists = ServiceAgent.Use(serviceProxy =>
                    serviceProxy.ConfigHostExists(Session.Instance.SessionToken, new List<string> { hostBrief.Id }, out Dictionary<int, Host> customMap));

            }, false);

            return false;
        }

        /// <summary>
        /// Decides inside HostIssue.TriggerOperation whether a host is a Hyper-V cluster node. The
        /// stored host must exist, be one of three Hyper-V types, and SiteId must be set; then some
        /// Hyper-V cluster must have the brief's host address.
        /// </summary>
        public bool IsHostClusterNode(Dto.HostBrief hostBrief)
        {
            var temp = HostIssue.TriggerOperation(() =>
            {
                Host triggerHost = null;
                IEnumerable<HostCluster> hostClusters = null;

                var serviceReturnHost = ServiceAgent.Use(serviceProxy => serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostBrief.Id, false, out triggerHost));
                // The host read is validated before its type is inspected; a missing host leaves
                // triggerHost null and the node check false.
                ValidateCall(serviceReturnHost, string.Empty, Session.Instance.SessionToken, false);

                // Hyper-V, Hyper-V CSV and Hyper-V Azure Stack HCI types qualify, and only while
                // Settings.Default.SiteId is non-empty.
                var isClusterNode = triggerHost != null
                    ? (triggerHost.HostType == HostTypeMapper.Map(Constants.HOST_TYPE_HYPERV) || triggerHost.HostType == HostTypeMapper.Map(Constants.HOST_TYPE_HYPERV_CSV)
                       || triggerHost.HostType == HostTypeMapper.Map(Constants.HOST_TYPE_HYPERV_AZURE_STACK_HCI))
                    && !string.IsNullOrEmpty(Settings.Default.SiteId) : false;

                if (isClusterNode)
                {
                    if (ServiceAgent.Use(serviceProxy => serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, out hostClusters, ClusterType.HyperV)).ReturnResult == ServiceReturnResult.Success)
                    {
                        isClusterNode = isClusterNode && hostClusters?.Any(x => x.ClusterAddress.Equals(hostBrief.HostAddress))
                            == true;
                    }
                    else
                    {
                        // A failed cluster read clears the flag even for a host of a qualifying
                        // type.
                        isClusterNode = false;
                    }
                }


                // The same flag fills both Cluster and IsHostClusterVMM.
                return new { Cluster = isClusterNode, IsHostClusterVMM = isClusterNode, IsHostManagementServer = false  /* not supported on HTML */};

            }, false);

            return false;
        }

        // Is this Cluster address used by any other hosts
        public bool IsClusterAddressUsed(Dto.HostBrief hostBrief)
        {
            // Compares the brief's ManagementServerAddress, not its host address, with each
            // Hyper-V cluster's ClusterAddress using case-sensitive Equals. The read's
            // ServiceReturn is not checked; only whether the list is non-null matters.
            IEnumerable<HostCluster> hostClusters = null;

            ServiceAgent.Use(serviceProxy =>
            {
                serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, out hostClusters, ClusterType.HyperV);
            });

            // check if any cluster has this address
            return hostClusters != null && hostClusters.Any(x => x.ClusterAddress.Equals(hostBrief.ManagementServerAddress));
        }

        public bool HostsHaveVirtualMachines(Dto.HostBrief hostBrief)
        {
            ServiceReturn countResult = null;
            int count = 0;

            // Counts the virtual machines on the brief's host. The out count starts at 0, and any
            // count of one or more returns true.
            ServiceAgent.Use(serviceProxy =>
            {
                countResult = serviceProxy.GetVirtualMachineCount(Session.Instance.SessionToken,
                    HostMapper.MapHost(hostBrief), out count);
            });

            // Validated before the count is compared.
            ValidateCall(countResult, string.Empty, Session.Instance.SessionToken, false);

            return count >= 1;
        }

        /// <summary>
        /// Returns true only when the datastore map holds exactly one host entry and that host has
        /// exactly one datastore.
        /// </summary>
        public bool HostsHaveDataStores(Dto.HostBrief hostBrief)
        {
            ServiceReturn storeResult = null;
            Dictionary<HostBase, List<string>> dataStores = null;

            ServiceAgent.Use(serviceProxy =>
            {
                storeResult = serviceProxy.GetDataStoresForHosts(Session.Instance.SessionToken, new List<HostBase> { HostMapper.MapHost(hostBrief) });
            });
            ValidateCall(storeResult, string.Empty, Session.Instance.SessionToken, false);

            // ReturnData is cast with as, so a value of another type becomes null and the method
            // returns false.
            dataStores = storeResult.ReturnData as Dictionary<HostBase, List<string>>;

            // Single() needs exactly one entry and throws InvalidOperationException for an empty
            // map or several entries. Example: host → ["ds1"] gives true, while host → ["ds1",
            // "ds2"] gives false.
            return dataStores != null && dataStores.Select(x => x.Value.Count).Single().Equals(1);
        }
    }
}
