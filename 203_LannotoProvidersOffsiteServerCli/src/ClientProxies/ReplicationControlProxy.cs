/*
 * Wraps replication control calls to the offsite server. Each method opens a connection through
 * the inherited offsiteServerProxy using the caller's ControlConnectionDetails. Inside the
 * callback it makes one IOffsiteServerService call and stores the reply in a local that the lambda
 * captures. Communication and timeout exceptions usually pass through untouched. Any other
 * exception is traced and replaced with a plain Exception whose message is an
 * ALTERR_REPLICATION_CONTROL_PROXY code. Most methods then run ThrowIfError on the reply before
 * returning it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;

using Lannoto.Base;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Utils;

namespace Lannoto.Providers.OffsiteServer.Client.ClientProxies
{
    public class ReplicationControlProxy : BaseProxy, IReplicationControlProxy
    {
        /// <summary>
        /// Hands configuration and logger straight to BaseProxy, which is where the
        /// offsiteServerProxy and logProvider members used by every method here come from.
        /// </summary>
        public ReplicationControlProxy(ProxyClientConfig proxyClientConfig, ILogProvider logProvider)
            : base(proxyClientConfig, logProvider)
        {
        }

        public ReplicationStartSessionResponse StartReplicationSession(ControlConnectionDetails connectionDetails, string sessionId, StartReplicationSessionDetails startReplicationSessionDetails)
        {
            // Starts as null and is assigned only inside the callback, so it holds a reply only if
            // OpenConnection actually invokes the lambda.
            ReplicationStartSessionResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.StartReplicationSession(sessionId, startReplicationSessionDetails); });
            }
            catch (Exception e) when (!(e is CommunicationException || e is TimeoutException))
            {
                // The exception filter lets CommunicationException and TimeoutException leave the
                // method unchanged, so callers can still tell transport failures apart; every
                // other exception lands here and is traced with the session id.
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Could not start replication session with Session ID: " + sessionId, e);
                // The new exception carries only the error code as its message and does not wrap
                // the caught one, so the underlying cause is visible only in the trace written
                // just above.
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_001");
            }

            // For an attached VM the error check is skipped and the reply goes back as is, so the
            // caller must read any error from it; for every other case a reported error is raised
            // here.
            if (!response.IsVmAttached)
            {
                // need to return the result which would also include the attach details in case its an attached VM
                response.ThrowIfError();
            }

            return response;
        }

        public ReplicationDestroyResponse Destroy(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId, bool abort)
        {
            ReplicationDestroyResponse response = null;
            try
            {
                // The abort flag is forwarded unchanged to DestroyReplicationFolder; any
                // non-transport failure maps to code 010.
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.DestroyReplicationFolder(sessionId, replicationSessionId, abort); });
            }
            catch (Exception e) when (!(e is CommunicationException || e is TimeoutException))
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Could not add delete all replication versions with Session ID: {sessionId} and Replication Session Id: {replicationSessionId}", e);
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_010");
            }
            // The error check sits after the try block, so an exception it raises is neither
            // traced nor converted into an ALTERR code; the same holds in every method below.
            response.ThrowIfError();

            return response;
        }

        public ReplicationAddVersionResponse AddVersion(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId, AddReplicationVersionDetails versionDetails)
        {
            ReplicationAddVersionResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.AddReplicationVersion(sessionId, replicationSessionId, versionDetails); });
            }
            catch (Exception e) when (!(e is CommunicationException || e is TimeoutException))
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Could not add replication version with Session ID: {sessionId} and Replication Session Id: {replicationSessionId}", e);
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_002");
            }
            response.ThrowIfError();

            return response;
        }

        /// <summary>
        /// Polls telling the server VM that we have ended
        /// </summary>
        /// <param name="connectionDetails">Connection details required to connect to the server</param>
        /// <param name="sessionId">Master Session Id</param>
        /// <param name="replicationSessionId">Replication Session Id</param>
        public ReplicationEndSessionResponse PollSessionEnded(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId, ReplicationSessionEndedDetails sessionEndedDetails)
        {
            ReplicationEndSessionResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.ReplicationSessionEnded(sessionId, replicationSessionId, sessionEndedDetails); });
            }
            catch (Exception e) when (!(e is CommunicationException || e is TimeoutException))
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Could not end replication Session ID: {sessionId} and Replication Session Id: {replicationSessionId}", e);
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_003");
            }

            // Unlike the other calls, this reply is returned without ThrowIfError, so a
            // server-reported error reaches the caller only as data in the response.
            return response;
        }

        public ReplicationPerformRollbackResponse ReplicationRollback(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId, bool abort)
        {
            ReplicationPerformRollbackResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.ReplicationRollback(sessionId, replicationSessionId, abort); });
            }
            catch (Exception e) when (!(e is CommunicationException || e is TimeoutException))
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Could not poll replication rollback with Session ID: {sessionId} and Replication Session Id: {replicationSessionId}", e);
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_004");
            }

            response.ThrowIfError();

            return response;
        }

        public BaseResponse ReplicationKeepAlive(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId)
        {
            BaseResponse response = null;
            // This method has no try/catch at all: any exception from opening the connection or
            // from the service call, of any type, reaches the caller untranslated and untraced.
            offsiteServerProxy.OpenConnection(connectionDetails, 
                (IOffsiteServerService serviceProxy) => { response = serviceProxy.ReplicationKeepAlive(sessionId, replicationSessionId); });
            response.ThrowIfError();

            return response;
        }

        public ReplicationAttachResponse ReplicationAttach(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId, DateTime versionToAttach, string newVmName, bool abort)
        {
            ReplicationAttachResponse response = null;
            try
            {
                // versionToAttach, newVmName and abort are passed to the server exactly as
                // received; nothing is validated on the client side.
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.ReplicationAttach(sessionId, replicationSessionId, versionToAttach, newVmName, abort); });
            }
            catch (Exception e) when (!(e is CommunicationException || e is TimeoutException))
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Could not poll replication attach with Session ID: {sessionId} and Replication Session Id: {replicationSessionId}", e);
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_005");
            }
            response.ThrowIfError();

            return response;
        }

        public ReplicationDetachResponse ReplicationDetach(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId, bool discard, bool abort)
        {
            ReplicationDetachResponse response = null;
            try
            {
                // The discard and abort flags are forwarded unchanged to the server's
                // ReplicationDetach.
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.ReplicationDetach(sessionId, replicationSessionId, discard, abort); });
            }
            catch (Exception e) when (!(e is CommunicationException || e is TimeoutException))
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Could not poll replication detach with Session ID: {sessionId} and Replication Session Id: {replicationSessionId}", e);
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_006");
            }
            response.ThrowIfError();

            return response;
        }

        public ReplicationGetHostDetailsResponse ReplicationGetServerHostDetails(ControlConnectionDetails connectionDetails, string sessionId)
        {
            ReplicationGetHostDetailsResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(connectionDetails,
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.ReplicationGetServerHostDetails(sessionId); });
            }
            catch (Exception e)
            {
                // From this method down the catch has no filter, so communication and timeout
                // failures are also traced and replaced with the ALTERR code, unlike in the
                // methods above.
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Could not get server host details with Session ID: " + sessionId, e);
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_007");
            }

            response.ThrowIfError();

            return response;
        }

        public List<ReplicationHost> ReplicationGetServerReplicationHosts(ControlConnectionDetails connectionDetails, string sessionId)
        {
            // The result is a bare list rather than a response object, so there is nothing to run
            // ThrowIfError on.
            List<ReplicationHost> response = null;
            try
            {
                offsiteServerProxy.OpenConnection(connectionDetails,
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.ReplicationGetServerReplicationHosts(sessionId); });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Could not get server host details with Session ID: " + sessionId, e);
                // Shares both code 007 and the trace text with ReplicationGetServerHostDetails, so
                // the message alone does not tell the two calls apart; the traced method name
                // does.
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_007");
            }

            // The list is returned exactly as the service produced it, with no error check.
            return response;
        }

        public ReplicationGetBootedStatusResponse ReplicationGetVmsReplicationBootedStatus(ControlConnectionDetails connectionDetails, string sessionId, List<VirtualMachineHostDei> vms)
        {
            ReplicationGetBootedStatusResponse response = null;
            try
            {
                // The vms list is handed to the service as given; no filtering or copying is done
                // here.
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.ReplicationGetVmsReplicationBootedStatus(sessionId, vms); });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Could not get server host details with Session ID: " + sessionId, e);
                // The trace text repeats the host-details wording, but code 008 identifies this
                // call.
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_008");
            }

            response.ThrowIfError();

            return response;
        }

        public BaseResponse UpdateReplicationStatus(ControlConnectionDetails connectionDetails, string sessionId, ReplicationUpdateStatus newStatusDetails)
        {
            BaseResponse response = null;
            try
            {
                // newStatusDetails is passed through unchanged; the caller learns of success only
                // by ThrowIfError not raising.
                offsiteServerProxy.OpenConnection(connectionDetails, 
                    (IOffsiteServerService serviceProxy) => { response = serviceProxy.UpdateReplicationStatus(sessionId, newStatusDetails); });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Could not update replication status details with Session ID: " + sessionId, e);
                throw new Exception("ALTERR_REPLICATION_CONTROL_PROXY_009");
            }

            response.ThrowIfError();

            return response;
        }
    }
}
