using System;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Net.Sockets;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using static Lannoto.Contracts.BackupServer.Data.Protocol.Session;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.BackupServer.Interfaces.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using System.Collections.Generic;

namespace Lannoto.Providers.BackupServer.Proxy
{
    /// <summary>
    /// Chanel proxy for the protocol service.
    /// </summary>
    public class WanHandshakeProxy : IWanHandshakeProxy
    {

        /// <summary>
        /// The protocol version number of the proxy.
        /// </summary>
        public string ProtocolVersion
        {
            get
            {
                // The server compares this string against its own requirement during
                // OpenConnection; changing it changes which servers accept this proxy.
                return "6.1.0.0";
            }
        }

        /// <summary>
        /// Test the connection with the service.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn TestConnection(ConnectionDetail connectionDetails)
        {
            // Both start null so the finally block can dispose whatever was created even if
            // GetChannelFactory or CreateChannel throws first.
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.TestConnection();
            }
            catch (Exception exp)
            {
                // A SocketException wrapped inside the WCF exception means the endpoint could not
                // be reached at all, which is reported apart from security failures.
                if (exp.InnerException is SocketException)
                {
                    return new RemoteReturn(RemoteReturnResult.Error_General, "ALTERR_WANHANDSHAKEPROXY_001");
                }
                else if (exp is MessageSecurityException || exp.InnerException is FaultException)
                {
                    return new RemoteReturn(RemoteReturnResult.Error_General, "ALTERR_WANHANDSHAKEPROXY_002");
                }

                // Any other failure is still turned into an error result rather than rethrown, so
                // callers of TestConnection never see an exception from the call itself.
                return new RemoteReturn(RemoteReturnResult.Error_General, "");
            }
            finally
            {
                // Runs on success and on every error path; each call builds and tears down its own
                // factory and channel, so no connection is shared between calls.
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Authenticate username and password.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <returns>Returns the result of the authentication operation.</returns>
        public AuthenticationResult Authenticate(ConnectionDetail connectionDetails)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                // Unlike TestConnection and OpenConnection, exceptions here are not caught and
                // reach the caller; only the disposal in finally is guaranteed.
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // This is the only handshake call that sends the user name and password; the later
                // calls send the AuthToken from the same connection details instead.
                return remoteProtocol.Authenticate(connectionDetails.UserName, connectionDetails.Password);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Open the connection to the service.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="versionNumber">Specifies the protocol version number of the proxy.</param>
        /// <param name="requiredVersion">Returns the required proxy version number.</param>
        /// <returns>Returns the result of the open connection operation.</returns>
        public RemoteReturn OpenConnection(ConnectionDetail connectionDetails, string versionNumber, out string requiredVersion)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            // An out parameter must be assigned before any return, including the error returns in
            // the catch block, so it starts empty.
            requiredVersion = string.Empty;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // The server may report the version it requires in requiredVersion even when the
                // result is an error, so callers should read it on failure too.
                return remoteProtocol.OpenConnection(versionNumber, out requiredVersion);
            }
            catch (Exception exp)
            {
                // Same classification as TestConnection but with distinct codes, so a failed open
                // can be told apart from a failed test.
                if (exp.InnerException is SocketException)
                {
                    return new RemoteReturn(RemoteReturnResult.Error_General, "ALTERR_WANHANDSHAKEPROXY_003");
                }
                else if (exp is MessageSecurityException || exp.InnerException is FaultException)
                {
                    return new RemoteReturn(RemoteReturnResult.Error_General, "ALTERR_WANHANDSHAKEPROXY_004");
                }

                return new RemoteReturn(RemoteReturnResult.Error_General, "");
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Verify the passed in authentication cookie.
        /// </summary>
        /// <param name="connectionDetails">The details of the connection to use to send the operation.</param>
        /// <param name="userAccountId">The 'userAccountId' parameter is returned with the id of the account whose users can have access to the messages queued.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn VerifyAuthenticationToken(ConnectionDetail connectionDetails, out string userAccountId)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            // Set before the call so the caller sees an empty id rather than an unassigned value
            // when the remote call throws.
            userAccountId = "";
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.VerifyAuthenticationToken(connectionDetails.AuthToken, out userAccountId);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Provides the datetime of the server to the client.
        /// </summary>
        /// <param name="connectionDetails">The details of the connection to use to send the operation.</param>
        /// <param name="serverDateTime">Returns the server datetime in this parameter.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn GetServerDateTime(ConnectionDetail connectionDetails, out DateTime? serverDateTime)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            // Stays null if the call throws; callers must check for null before using the time.
            serverDateTime = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.GetServerDateTime(connectionDetails.AuthToken, out serverDateTime);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Gets a list of VMs available for restore and returns the result to the client
        /// </summary>
        /// <param name="connectionDetails">The details of connection to the service.</param>
        /// <param name="configuredVms">Specifies a list of VMs configured by this backup server. These VMs will not be touched when getting the restore list.</param>
        /// <param name="getConfiguredVms">Specifies whether we need to get configured VMs from the service.</param>
        /// <param name="getUnconfiguredVms">Specifies whether we need to get unconfigured VMs from the service.</param>
        /// <param name="configuredVmsToInclude">Specifies a list of VM IDs to include.</param>
        /// <param name="vmList">Returns the list of VMs to this parameter.</param>
        /// <returns>Returns the success flag to the client.</returns>
        public RemoteReturn GetVmsAvailableForRestore(ConnectionDetail connectionDetails, List<ClusterVmIdentifier> configuredVms, bool getConfiguredVms, bool getUnconfiguredVms, List<ClusterVmIdentifier> configuredVmsToInclude, out List<VirtualMachineRestoreDetails> vmList)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            // Starts as an empty list, not null, but the remote call's out argument replaces it,
            // so an empty list is only guaranteed when the call throws.
            vmList = new List<VirtualMachineRestoreDetails>();
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // The client type is fixed here, so this proxy only ever asks for Hyper-V backup
                // server VMs whatever the caller passes.
                return remoteProtocol.GetVmsAvailableForRestore(connectionDetails.AuthToken, configuredVms, getConfiguredVms, getUnconfiguredVms, configuredVmsToInclude, ClientTypes.BackupServerHyperV, out vmList);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Gets the restore details for the VM specified.
        /// </summary>
        /// <param name="connectionDetails">The details of connection to the service.</param>
        /// <param name="hostId">The host id of the host that we are asking about.</param>
        /// <param name="sessionVm">Specifies the details of the backup for which we are attempting to obtain restore information about.</param>
        /// <param name="timestampType">Used when generating the file path for backups, this is the format in which the timestamp should be provided (file type extension, friendly date/time format, etc.).</param>
        /// <param name="virtualMachineRestoreDetails">Returns the restore details of a given VM to this parameter.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn GetVirtualMachineRestoreDetails(ConnectionDetail connectionDetails, string hostId, SessionVm sessionVm, TimestampType timestampType, out VirtualMachineRestoreDetails virtualMachineRestoreDetails)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            // Null until the server fills it; an exception leaves it null for the caller.
            virtualMachineRestoreDetails = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // Argument order differs from this method's signature: sessionVm goes before
                // hostId, and the client type comes last after the out parameter.
                return remoteProtocol.GetVirtualMachineRestoreDetails(connectionDetails.AuthToken, sessionVm, hostId, timestampType, out virtualMachineRestoreDetails, ClientTypes.BackupServerHyperV);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }
    }
}
