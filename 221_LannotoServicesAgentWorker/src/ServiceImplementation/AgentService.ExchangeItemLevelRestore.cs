/*
 * Every Exchange item-level restore operation on the agent service follows one pattern: check the
 * caller's session token, then either call the in-process exchangeRestoreProvider field or forward
 * the same call to a sub-agent reached through connectionManager and backupAgentProxyHelper. A
 * blank host id (null, empty or whitespace) selects the local path, and anything else is treated
 * as a host id to look up. ExchangeItemLevelRestoreInitializeStream must run first on the local
 * path, because it replaces the shared exchangeRestoreProvider that the other local methods call
 * through the returned exchange session Guid. Sub-agent failures are turned into exceptions so
 * that one catch block per method maps every failure to an Error result.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Local;
using Lannoto.Constants;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Providers.Exchange;
using Lannoto.Services.Agent.Interface;
using System.Runtime.InteropServices;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Services.Contracts;
using VmbContract = Lannoto.Contracts.Data;
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.Support;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.Interfaces.Proxy;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Returns one page of preview items, from startItem for count entries, for the restore
        /// session identified by exchangeSessionToken. The page is read from the local provider or
        /// from the sub-agent behind connectedHostId.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken, string connectedHostId, int startItem, int count, out List<Contracts.Data.FileLevelRestore.ExchangePreview> exchangePreviewList, Guid exchangeSessionToken)
        {
            // The out list is assigned before the try, so the invalid-token return and the catch
            // both hand back an empty list instead of leaving the out value unassigned.
            exchangePreviewList = new List<Contracts.Data.FileLevelRestore.ExchangePreview>();
            try
            {
                // Token check happens before any provider or network work. A bad token returns
                // InvalidSessionToken with its own message, not Error.
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_273));
                }

                // If no connected host id is passed in, handle locally
                if (string.IsNullOrWhiteSpace(connectedHostId))
                {
                    // startItem and count are passed through unchanged, so any paging limits are
                    // enforced by the provider, not here.
                    exchangePreviewList = this.exchangeRestoreProvider.RetrievePreviewItems(startItem, count, exchangeSessionToken);
                }
                else
                {
                    // Otherwise, open a connection to the DA associated with connectedHostId and
                    // perform the operation there
                    
                    List<Contracts.Data.FileLevelRestore.ExchangePreview> subAgentExchangePreviewList = new List<Contracts.Data.FileLevelRestore.ExchangePreview>();
                    // C# does not allow out parameters inside a lambda, so the callback writes
                    // into these locals, and the results are copied to the out parameters after
                    // the call.
                    ServiceReturn serviceReturn = null;
                    // Resolves the host id to connection details for the sub-agent. A lookup
                    // failure throws into the catch below and becomes Error.
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(connectedHostId);
                    // The proxy call carries no host id, so the sub-agent receives the request as
                    // a local one and serves it from its own provider.
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreRetrievePreviewItems(
                                sessionToken,
                                startItem,
                                count,
                                out subAgentExchangePreviewList,
                                exchangeSessionToken);
                        });

                    // A remote non-success is rethrown so the shared catch reports it. For
                    // example, a remote InvalidSessionToken becomes a local Error whose inner
                    // exception message ends in "|^|InvalidSessionToken".
                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_364 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    // Copied only after the result check, so on any remote failure the caller
                    // still gets the empty list from the top of the method.
                    exchangePreviewList = subAgentExchangePreviewList;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Every exception, local or remote, is wrapped and mapped to Error,
                // so callers never see the raw exception type.
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_093, ex));
            }
        }

        /// <summary>
        /// Asks the provider (local or remote) to prepare preview items for the argument n within
        /// the given exchange session. The items themselves are fetched later with
        /// ExchangeItemLevelRestoreRetrievePreviewItems.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, string hostId, string n, out bool success, Guid exchangeSessionToken)
        {
            // Defaults to false so that every early return and every error leaves success false.
            success = false;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_274));
                }

                // If no host id is passed in, handle locally
                if (string.IsNullOrWhiteSpace(hostId))
                {
                    this.exchangeRestoreProvider.RequestPreviewItems(n, exchangeSessionToken);
                    // The local provider call returns nothing, so success here only means the call
                    // returned without throwing.
                    success = true;
                }
                else
                {
                    // If host id is passed in, open a connection to the DA and perform
                    // the operation there
                    
                    bool subAgentSuccess = false;
                    // Stays null until the proxy callback runs, and the callback assigns it from
                    // the sub-agent's reply.
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(hostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            // subAgentSuccess is a local because the out parameter success cannot
                            // be captured by the lambda.
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreRequestPreviewItems(
                                sessionToken,
                                n,
                                out subAgentSuccess,
                                exchangeSessionToken);
                        });

                    // Any remote result other than Success is turned into an exception carrying
                    // the result name after "|^|", which the catch wraps in an Error.
                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_365 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    // The remote flag is taken over only after a successful call, so a failed
                    // remote call reports success false.
                    success = subAgentSuccess;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_094, ex));
            }
        }

        /// <summary>
        /// Asks the provider to expand the tree node nodeId for this exchange session. The child
        /// nodes are read afterwards with ExchangeItemLevelRestoreRetrieveTreeNodes.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, string hostId, string nodeId, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_275));
                }

                // If no hostId is passed in, perform operation locally
                if (string.IsNullOrWhiteSpace(hostId))
                {
                    // nodeId is handed to the provider unchecked, so any validation of the id
                    // happens in the provider.
                    this.exchangeRestoreProvider.RequestTreeSubNodes(nodeId, exchangeSessionToken);
                    success = true;
                }
                else
                {
                    // If a host id is passed in, open a connection to the DA and perform the
                    // operation there
                    
                    bool subAgentSuccess = false;
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(hostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreRequestTreeSubNodes(
                                sessionToken,
                                nodeId,
                                out subAgentSuccess,
                                exchangeSessionToken);
                        });

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_366 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    // This flag is set only when the sub-agent reported Success and then set its
                    // own flag.
                    success = subAgentSuccess;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_095, ex));
            }
        }

        /// <summary>
        /// Pulls up to max tree nodes using an acknowledgement counter: the caller sends the last
        /// value it received and gets back a new one to send on the next call.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, string hostId, int max, long lastAcknowledgement, out long newAcknowledgement, out List<Contracts.Data.FileLevelRestore.ExchangeTreeNode> exchangeTreeNodeList, Guid exchangeSessionToken)
        {
            exchangeTreeNodeList = new List<Contracts.Data.FileLevelRestore.ExchangeTreeNode>();
            // Both out values get defaults first, so a failed call yields an empty list and an
            // acknowledgement of 0.
            newAcknowledgement = 0;            
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_276));
                }

                // If no hostId is passed in, perform the operation locally
                if (string.IsNullOrWhiteSpace(hostId))
                {
                    // The provider both consumes lastAcknowledgement and produces
                    // newAcknowledgement, so this layer does no counting of its own.
                    exchangeTreeNodeList = this.exchangeRestoreProvider.RetrieveTreeNodes(max, lastAcknowledgement, out newAcknowledgement, exchangeSessionToken);
                }
                else
                {
                    // Otherwise, open a connection to the DA and perform the operation there

                    List<Contracts.Data.FileLevelRestore.ExchangeTreeNode> subAgentExchangeTreeNodeList = new List<Contracts.Data.FileLevelRestore.ExchangeTreeNode>();
                    // Both remote outputs need their own locals, because the lambda cannot assign
                    // the method's out parameters directly.
                    long subAgentNewAcknowledgement = 0;
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(hostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreRetrieveTreeNodes(
                                sessionToken,
                                max,
                                lastAcknowledgement,
                                out subAgentNewAcknowledgement,
                                out subAgentExchangeTreeNodeList,
                                exchangeSessionToken);
                        });

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_367 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    exchangeTreeNodeList = subAgentExchangeTreeNodeList;
                    // List and acknowledgement are copied together after the success check, so the
                    // caller never sees one updated without the other.
                    newAcknowledgement = subAgentNewAcknowledgement;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_096, ex));
            }
        }

        /// <summary>
        /// Starts extraction to path for the given exchange session, locally or on the sub-agent.
        /// Progress is polled with ExchangeItemLevelRestoreGetExtractionProgress.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, string connectedHostId, string path, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_277));
                }

                // If no host id is passed in, perform operation locally
                if (string.IsNullOrWhiteSpace(connectedHostId))
                {
                    // success becomes true as soon as the provider call returns, so this path
                    // reports that extraction was accepted.
                    this.exchangeRestoreProvider.Extract(path, exchangeSessionToken);
                    success = true;
                }
                else
                {
                    // Otherwise, open a connection to the DA with the passed in host id
                    
                    bool subAgentSuccess = false;
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(connectedHostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreExtract(
                                sessionToken,
                                path,
                                out subAgentSuccess,
                                exchangeSessionToken);
                        });

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_368 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    // On the remote path, success mirrors the sub-agent's own flag, not just the
                    // transport result.
                    success = subAgentSuccess;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_097, ex));
            }
        }

        /// <summary>
        /// Fetches the full email for item id e in the exchange session, from the local provider or
        /// the sub-agent.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, string connectedHostId, Contracts.Data.FileLevelRestore.ExchangeItemID e, out Contracts.Data.FileLevelRestore.ExchangeEmail exchangeEmail, Guid exchangeSessionToken)
        {
            // A fresh empty ExchangeEmail is the out value whenever the method returns before a
            // real email is obtained.
            exchangeEmail = new Contracts.Data.FileLevelRestore.ExchangeEmail();
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_278));
                }

                // If host id is not passed in, operation should be performed locally
                if (string.IsNullOrWhiteSpace(connectedHostId))
                {
                    // Whatever the provider returns is passed straight through, with no check for
                    // null.
                    exchangeEmail = this.exchangeRestoreProvider.GetFullEmail(e, exchangeSessionToken);
                }
                else
                {
                    // Otherwise, open a connection to the passed in host id and perform
                    // the operation there
                    
                    Contracts.Data.FileLevelRestore.ExchangeEmail subAgentExchangeEmail = new Contracts.Data.FileLevelRestore.ExchangeEmail();
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(connectedHostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreGetFullEmail(
                                sessionToken,
                                e,
                                out subAgentExchangeEmail,
                                exchangeSessionToken);
                        });

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_369 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    // Replaces the placeholder email only after the remote call reported Success.
                    exchangeEmail = subAgentExchangeEmail;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_098, ex));
            }
        }

        /// <summary>
        /// Reports extraction progress for the exchange session. Callers poll it after
        /// ExchangeItemLevelRestoreExtract or ExchangeQueueExtractItems.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken, string hostId, out Contracts.Data.FileLevelRestore.ExchangeExtractionProgress exchangeExtractionProgress, Guid exchangeSessionToken)
        {
            exchangeExtractionProgress = new Contracts.Data.FileLevelRestore.ExchangeExtractionProgress();
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_279));
                }

                // If host id is not passed in, perform the operation locally
                if (string.IsNullOrWhiteSpace(hostId))
                {
                    // The progress object comes straight from the provider. This layer does not
                    // compute or store any progress.
                    exchangeExtractionProgress = this.exchangeRestoreProvider.GetExtractionProgress(exchangeSessionToken);
                }
                else
                {
                    // If host id is passed in, open a connection to the DA and perform the
                    // operation there
                    
                    Contracts.Data.FileLevelRestore.ExchangeExtractionProgress subAgentExchangeExtractionProgress = new Contracts.Data.FileLevelRestore.ExchangeExtractionProgress();
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(hostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreGetExtractionProgress(
                                sessionToken,
                                out subAgentExchangeExtractionProgress,
                                exchangeSessionToken);
                        });

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_370 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    // After a failed remote call, the caller receives the default progress object
                    // created at the top instead.
                    exchangeExtractionProgress = subAgentExchangeExtractionProgress;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_099, ex));
            }
        }

        /// <summary>
        /// Cancels a running extraction for the exchange session, locally or on the sub-agent
        /// behind connectedHostId.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken, string connectedHostId, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_280));
                }

                // If host id is not passed in, cancel the operation locally
                if (string.IsNullOrWhiteSpace(connectedHostId))
                {
                    // success is set only after CancelExtraction returns, so a throwing cancel
                    // yields Error with success false.
                    this.exchangeRestoreProvider.CancelExtraction(exchangeSessionToken);
                    success = true;
                }
                else
                {
                    // Otherwise, open a connection to the DA and perform the operation there
                    
                    bool subAgentSuccess = false;
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(connectedHostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreCancelExtraction(
                                sessionToken,
                                out subAgentSuccess,
                                exchangeSessionToken);
                        });

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_371 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    success = subAgentSuccess;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_100, ex));
            }
        }

        /// <summary>
        /// Queues a list of item ids for extraction in the exchange session. It has no out values,
        /// so the ServiceReturn result is the only outcome the caller sees.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeQueueExtractItems(string sessionToken, string connectedHostId, List<Contracts.Data.FileLevelRestore.ExchangeItemID> items, Guid exchangeSessionToken)
        {
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_281));
                }

                // If host id is not passed in, peform operation locally
                if (string.IsNullOrWhiteSpace(connectedHostId))
                {
                    // The items list is passed to the provider as is. Empty or null lists are left
                    // to the provider to handle.
                    this.exchangeRestoreProvider.QueueExtractItems(items, exchangeSessionToken);
                }
                else
                {
                    // Otherwise, open a connection to the passed in host id and perform the
                    // operation there
                    
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(connectedHostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeQueueExtractItems(
                                sessionToken,
                                items,
                                exchangeSessionToken);
                        });

                    // The remote result is the only signal on this path, so a non-success result
                    // is turned into an exception and then into Error.
                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_372 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_101, ex));
            }
        }

        /// <summary>
        /// Creates the restore session and returns its Guid through exchangeSessionToken, which
        /// every other method here takes. It resolves the encryption password first, then builds a
        /// new local provider or forwards the request to a sub-agent with a long timeout.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreInitializeStream(string sessionToken, string connectedHostId, string restoreAdditionalInformation, string vmSystemGuid, string backupDrivePath, string customerId, DateTime timestamp, string edbLocation, bool encrypted, string password, Vmb.SharedContracts.Data.Config.HostType hostType, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, string clusterId, out Guid exchangeSessionToken)
        {
            // Assigned a default Guid up front so the out value is set on the token-failure and
            // catch paths.
            exchangeSessionToken = new Guid();
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_282));
                }

                // The serialized restore information is parsed before branching, so an unreadable
                // payload fails into the catch even on the remote path.
                var backupSetInfo = Vmb.SharedContracts.Data.Jobs.OperationParameters.RestoreAdditionalInformation.Deserialize(restoreAdditionalInformation);
                // realmId is used only by the local provider call; the sub-agent receives the raw
                // restoreAdditionalInformation string and parses it itself.
                var realmId = backupSetInfo.RealmId;

                // When encrypted is false, the password argument is forwarded unchanged. When it
                // is true and blank, the password is replaced by the master encryption key.
                if (encrypted)
                {
                    if (String.IsNullOrWhiteSpace(password))
                    {
                        MasterEncryptionKey masterKey;
                        var result = this.ConfigGetMasterEncryptionKey(out masterKey);
                        // Only Error is treated as fatal here. Any other
                        // non-success result falls through and reads masterKey.Key, so a failed
                        // lookup that returns a different code surfaces as an exception on that
                        // line instead.
                        if (result.ReturnResult == ServiceReturnResult.Error)
                        {
                            throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_373);
                        }

                        // The password is replaced before the local or remote branch, so a
                        // sub-agent receives the master key rather than a blank password.
                        password = masterKey.Key;
                    }
                }

                // If no host id is passed in, perform locally
                if (string.IsNullOrWhiteSpace(connectedHostId))
                {
                    // Replaces the shared provider instance that the other local methods here
                    // call. Every local initialize call starts with a new provider, and the
                    // earlier reference is overwritten.
                    this.exchangeRestoreProvider = new ExchangeRestoreProvider(SblAuthTokenManager.Instance, ExchangeRestoreProvider.EXEPATH);
                    // The provider fills exchangeSessionToken directly, because no lambda is
                    // involved on the local path.
                    this.exchangeRestoreProvider.InitializeStreamV9(realmId, customerId, clusterId, vmSystemGuid, timestamp, backupDrivePath, edbLocation, password, hostType, backupLocation, out exchangeSessionToken);
                }
                else
                {
                    // Otherwise, open a connection to the passed in host id and perform the
                    // operation there
                    
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(connectedHostId);
                    // Seeded with a new Guid only so the local exists; the proxy call's out
                    // argument overwrites it when the callback runs.
                    Guid token = Guid.NewGuid();
                    // Initialization uses the Long timeout type, unlike the other forwarded calls
                    // here, which use the helper's default.
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreInitializeStream(
                                sessionToken,
                                restoreAdditionalInformation,
                                vmSystemGuid,
                                backupDrivePath,
                                timestamp,
                                edbLocation,
                                encrypted,
                                password,
                                hostType,
                                backupLocation,
                                clusterId,
                                customerId,
                                out token);
                        },
                        timeoutType: ServiceTimeoutType.Long);

                    // The token is copied before the result check, so after a remote failure the
                    // caller still holds whatever Guid the sub-agent returned, while the result is
                    // Error.
                    exchangeSessionToken = token;

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_374 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }
                }                

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Initialization and reset are the only methods here that also trace the failure
                // before mapping it to Error.
                this.Tracer.Error("Failed to initialize exchange item level restore stream", ex);
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_102, ex));
            }
        }

        /// <summary>
        /// Resets the Exchange item-level restore state, locally or on the sub-agent. It takes no
        /// exchange session token.
        /// </summary>
        public Contracts.Data.Services.ServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, string connectedHostId, out bool success)
        {
            success = false;
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_283));
                }

                // If no host id is passed in, perform locally
                if (string.IsNullOrWhiteSpace(connectedHostId))
                {
                    // The null-conditional call makes a reset before any InitializeStream a no-op
                    // that still reports success true. The field itself is left in place, not
                    // cleared.
                    this.exchangeRestoreProvider?.Reset();
                    success = true;
                }
                else
                {
                    // Otherwise, open a connection to the passed in host id and perform the
                    // operation there

                    bool subAgentSuccess = false;
                    ServiceReturn serviceReturn = null;
                    IServiceConnectionDetails connectionDetails = this.connectionManager.GetConnectionByHostId(connectedHostId);
                    this.backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        serviceProxy =>
                        {
                            // The sub-agent is asked to reset its own local provider, with the
                            // same session token check applied there.
                            serviceReturn = serviceProxy.ExchangeItemLevelRestoreReset(
                                sessionToken,
                                out subAgentSuccess);
                        });

                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_375 + "|^|" + serviceReturn.ReturnResult.ToString());
                    }

                    success = subAgentSuccess;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Traced before mapping, so reset failures show up in the agent trace as well as
                // in the returned Error.
                this.Tracer.Error("Failed to reset exchange item level restore", ex);
                return Response.Map(ServiceReturnResult.Error, new Exception(AgentSvcLoc.ALTERR_AGENTSERVICE_103, ex));
            }
        }
    }
}
