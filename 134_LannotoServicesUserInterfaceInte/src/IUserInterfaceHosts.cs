using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    ///     Intersite service contract for dealing with host actions from UI level.
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceHosts
    {
        /// <summary>
        ///     Gets the host's authentication token.
        /// </summary>
        /// <param name="hostBrief">The host brief.</param>
        /// <returns>
        ///     A response
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHostAuthenticationToken(HostBrief hostBrief);

        /// <summary>
        /// Checks if all given hosts still exist
        /// </summary>
        /// <param name="hostIds">Ids of hosts to check</param>
        /// <returns>A response with a list of host ids that don't exist</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse HostsExist(IEnumerable<string> hostIds);

        /// <summary>
        ///     Gets the hosts.
        /// </summary>
        /// <param name="checkType">if set to <c>true</c> [check type].</param>
        /// <param name="hostType">Host Type.</param>
        /// <param name="loadClusterDetails">Indicates whether cluster details should be loaded</param>
        /// <param name="checkConnectedLocations">Indicates whether to check if the backup host location is connected.</param>
        /// <param name="includeRestoreHost">Indicates whether to return the restore host</param>
        /// <returns>A response, where Body contains a list of HostVm objects</returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHosts(bool checkType, int hostType, bool loadClusterDetails, bool checkConnectedLocations,
            bool includeRestoreHost);

        /// <summary>
        /// Gets the hosts without loading the Host types
        /// </summary>
        /// <returns>A response, where Body contains a list of HostVm objects</returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHostsBase(bool includeRestoreHost);

        /// <summary>
        /// Sets the host concurrency.
        /// </summary>
        /// <param name="hostId">The host id.</param>
        /// <param name="isPrimaryLocation">location of backup</param>
        /// <param name="concurrencyEnabled">The concurrency enabled.</param>
        /// <returns>A response</returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SetHostConcurrency(string hostId, bool isPrimaryLocation, bool concurrencyEnabled);

        /// <summary>
        ///     Add host config
        /// </summary>
        /// <param name="hostBriefs">A brief for each backup host config</param>
        /// <param name="pushNotifications">List of push notifications to be sent</param>
        /// <returns>A response. Body indicating whether the new Host configuration can be created.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse CreateHost(List<HostBrief> hostBriefs, List<string> pushNotifications);

        /// <summary>
        /// Adds a host to a cluster
        /// </summary>
        /// <param name="hostBrief">Host details</param>
        /// <returns>A response</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AddHostToCluster(HostBrief hostBrief);

        /// <summary>
        ///     Deletes the host.
        /// </summary>
        /// <param name="hostIds">List of host ids</param>
        /// <param name="clusterIds">List of cluster ids</param>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse DeleteHost(List<string> hostIds, List<string> clusterIds);

        /// <summary>
        /// Flag host as not being in use
        /// </summary>
        /// <param name="hostId">Id of the host</param>
        /// <returns>A response</returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse FlagStaleHost(string hostId);

        /// <summary>
        ///     Update host config
        /// </summary>
        /// <param name="hostBrief">A Brief for the backup host details</param>
        /// <param name="pushNotifications">List of push notifications to be sent</param>
        /// <returns>A response. Body indicating whether the new Host configuration can be created.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateHost(HostBrief hostBrief, List<string> pushNotifications);


        /// <summary>
        /// Update host config when a host ip address has changed
        /// </summary>
        /// <param name="hostBrief">A Brief for the backup host details</param>
        /// <param name="pushNotifications">List of push notifications to be sent</param>
        /// <returns>A response. Body indicating whether the new Host configuration can be created.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateHostAddress(HostBrief hostBrief, List<string> pushNotifications);

        /// <summary>
        /// Update host label, which is a custom name for user
        /// </summary>
        /// <param name="hostId">Id of the host</param>
        /// <param name="newLabel">New custom name for host</param>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateHostLabel(string hostId, string newLabel);

        /// <summary>
        ///     Discover unconfigured Virtual Machines.
        /// </summary>
        /// <param name="hostIds">List of host ids</param>
        /// <param name="isManuallyTriggered">Is Manually triggered</param>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse DiscoverUnconfiguredVirtualMachines(List<string> hostIds, bool isManuallyTriggered);

        /// <summary>
        ///     Gets the current host status cache for the hosts
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void GetHostStatuses();

        /// <summary>
        /// Checks whether Lannoto can connect to the machine/hypervisor
        /// </summary>
        /// <param name="hostBrief">A brief for the host details</param>
        /// <returns>A response including host status if available</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse TestMachineConnectionStatus(HostBrief hostBrief);

        /// <summary>
        ///     Tests if we can connect to the host.
        /// </summary>
        /// <param name="hostBrief">A brief for the backup host details</param>
        /// <param name="checkExistence">if we need to check whether the host exists. For the this should always be enabled.
        /// In cases where the host is created but the VM is not, there should be no checking of existence.</param>
        /// <returns>A response containing if the host is online</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse TestHostOnline(HostBrief hostBrief, bool checkExistence);

        /// <summary>
        /// Tests if the host is either down for maintenance or is a node in failover cluster
        /// </summary>
        /// <param name="hostBrief">A brief for the backup host details</param>
        /// <returns>A response containing if the host is online</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse TestHostConnection(HostBrief hostBrief);

        /// <summary>
        /// Verifies that a new host can be added to the Lannoto VM Backup cluster.
        /// </summary>
        /// <param name="hostBrief">A brief for the backup host details</param>
        /// <returns>A valid reponse if the machine can be added to Lannoto VM Backup cluster.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse VerifyNewCluster(HostBrief hostBrief);

        /// <summary>
        /// Gets the management server address.
        /// </summary>
        /// <param name="hostBrief">The host brief.</param>
        /// <returns>A response with the address of the management server</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetManagementServerAddress(HostBrief hostBrief);

        /// <summary>
        /// Tests the sub agent version.
        /// </summary>
        /// <param name="hostBrief">The host brief.</param>
        /// <returns>A response indicating whether the subagent is running a current or outdated version</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse TestSubAgentVersion(HostBrief hostBrief);

        /// <summary>
        ///     Pushes the sub agent.
        /// </summary>
        /// <param name="hostBrief">The host brief.</param>
        /// <returns>A response indicating whether the subagent was updated/installed.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PushSubAgent(HostBrief hostBrief);

        /// <summary>
        /// Detects the cluster.
        /// </summary>
        /// <param name="hostBrief">The host brief.</param>
        /// <returns>A simple response</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DetectCluster(HostBrief hostBrief);

        /// <summary>
        /// Gets the virtual machine count from the host given its credentials.
        /// </summary>
        /// <param name="hostBrief">A brief for the host details</param>
        /// <returns>The response.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetVirtualMachineCount(HostBrief hostBrief);

        /// <summary>
        /// Gets the state of the global setting with the given name.
        /// </summary>
        /// <param name="name">The global setting name.</param>
        /// <returns>A response containing the global setting state.</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetGlobalState(string name);

        /// <summary>
        /// Saves the state of the global setting with the given name.
        /// </summary>
        /// <param name="name">The global setting name.</param>
        /// <param name="state">The new global setting state to save.</param>
        /// <returns>A response confirming whether the operation completed successfully.</returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SetGlobalState(string name, bool state);

        /// <summary>
        /// Saves the string value given for the global setting with the supplied name.
        /// </summary>
        /// <param name="name">The global setting name.</param>
        /// <param name="state">The new global setting value to save.</param>
        /// <returns>A response confirming whether the operation completed successfully.</returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SetGlobalValue(string name, string state);

        /// <summary>
        /// Checks if we are missing any cluster node credentials.
        /// </summary>
        /// <returns>A response containing a boolean flag indicating whether any node credentials are required</returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RequireClusterNodesCredentials();

        /// <summary>
        /// Updates all cluster nodes with the given domain credentials.
        /// </summary>
        /// <param name="domain">The new domain to apply to all cluster nodes missing credentials.</param>
        /// <param name="username">The new username to apply to all cluster node credentials.</param>
        /// <param name="password">The new password to apply to all cluster nodes.</param>
        /// <returns>A response containing a boolean flag indicating whether any node credentials are required</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ProcessClusterNodesCredentials(string domain, string username, string password);

        /// <summary>
        /// Saves an incomplete host to session
        /// </summary>
        /// <param name="hostBrief">Host details</param>
        /// <returns>A response</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SaveUnconfiguredHostToSession(HostBrief hostBrief);

        /// <summary>
        /// Gets the hosts datastores.
        /// </summary>
        /// <returns>A response</returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetHostsDatastores();

        /// <summary>
        /// Gets the host datastores.
        /// </summary>
        /// <param name="hostBrief">The host brief.</param>
        /// <returns>
        /// A response
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHostDatastores(HostBrief hostBrief);

        /// <summary>
        /// Scans a host and returns back the VMs and their disks
        /// </summary>
        /// <param name="hostBrief">Host information</param>
        /// <returns>A response</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DiscoverEnvironment(HostBrief hostBrief);

        /// <summary>
        /// Get hosts that have Virtual Machine's based license model.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHostsWithVirtualMachineLicenses();
    }
}
