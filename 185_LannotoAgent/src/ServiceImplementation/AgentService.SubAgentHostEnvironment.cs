/*
 * Exposes Exchange item-level restore and archived-job queries as agent service operations that
 * report outcomes through AgentServiceReturn codes instead of throwing. Each Exchange method first
 * verifies the session token. When host is null it then acts on the shared ExchangeRestoreProvider
 * field. Otherwise it opens a proxy to the sub-agent at host.HostAddress, forwards the same
 * session token and arguments, and copies the sub-agent's out value back. A local
 * ExchangeItemLevelRestoreInitializeStream replaces the provider field, and the other local calls
 * act on whatever instance it last held, so initialization has to come first. Every exception,
 * including a non-OK sub-agent result converted into one, is caught and mapped to an EXCEPTION
 * result carrying an error code.
 */
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Agent.Providers;
using Lannoto.Common;
using Lannoto.Contracts.Constants;
using Lannoto.Contracts.Data.Backups;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Drive;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.KeyValueStore;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Reports;
using Lannoto.Contracts.Data.Shares;
using Lannoto.Contracts.Data.Vms;
using Lannoto.Contracts.DataMappers;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.SubAgents;
using Lannoto.Contracts.ResourceExceptions;
using Lannoto.Core;
using Lannoto.Data.Constants;
using Lannoto.Data.Contracts.Client;
using Lannoto.Data.Contracts.DataService;
using Lannoto.Data.Exceptions;
using Lannoto.Externals;
using Lannoto.Jobs;
using Lannoto.Mappers.Data.Backups;
using Lannoto.Mappers.Data.Config;
using Lannoto.Mappers.Data.Reports;
using Lannoto.Mappers.Data.Vms;
using Lannoto.Providers.BackupServer;
using Lannoto.Providers.Config;
using Lannoto.Providers.Managers;
using Lannoto.Providers.Managers.SubAgents;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Proxy;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Secure.Data.Request;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Transactions;

namespace Lannoto.Agent.ServiceImplementation
{
    /// <summary>
    /// Implementation of agent to be used as a wcf service to communicate with remote clients
    /// </summary>
    public partial class AgentService
    {
        #region exchange item level restore

        /// <summary>
        /// Reads extraction progress for the Exchange session named by exchangeSessionToken, either
        /// locally or from the sub-agent on host. The out value is replaced only on success; on
        /// token rejection or any exception the caller receives the empty
        /// ExchangeExtractionProgress created first.
        /// </summary>
        public AgentServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken, Host host, out ExchangeExtractionProgress exchangeExtractionProgress, Guid exchangeSessionToken)
        {
            // The out parameter is assigned before the try so the early token rejection and the
            // catch both return a non-null object.
            exchangeExtractionProgress = new ExchangeExtractionProgress();
            try
            {
                // The token check runs before any provider or network work. A rejected token
                // yields INVALID_TOKEN with its own error code, distinct from the EXCEPTION code
                // used in the catch.
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_279"));
                }

                // A null host means the restore runs on this agent; any other host routes the call
                // to that host's sub-agent service.
                if (host == null)
                {
                    exchangeExtractionProgress = ExchangeRestoreProvider.GetExtractionProgress(exchangeSessionToken);
                }
                else
                {
                    // Local holders are needed because C# does not allow an out parameter of the
                    // enclosing method to be used inside the lambda passed to OpenConnection.
                    ExchangeExtractionProgress subAgentExchangeExtractionProgress = new ExchangeExtractionProgress();
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    // The host's authentication token is sent as the connection password, separate
                    // from the sessionToken that is forwarded inside the call itself.
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    // OpenConnection runs the callback against an open proxy, and the callback
                    // stores the sub-agent's return value and out value in the captured locals. If
                    // the callback does not run, subAgentServiceReturn stays null, the next line
                    // throws, and the catch reports EXCEPTION.
                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreGetExtractionProgress(sessionToken, exchangeSessionToken, out subAgentExchangeExtractionProgress); });

                    // A non-OK sub-agent result becomes an exception whose message is the code,
                    // the separator |^| and the result's enum name. The catch then wraps it, so
                    // the caller sees code 099 with the 370 message as its inner exception.
                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        throw new Exception($"ALTERR_AGENTSERVICE_370|^|{subAgentServiceReturn.ReturnResult}");
                    }

                    // The sub-agent's progress is copied only after the OK check, so a failed
                    // sub-agent call never overwrites the empty default.
                    exchangeExtractionProgress = subAgentExchangeExtractionProgress;
                }

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                // Local provider errors, connection failures and converted sub-agent results all
                // land here, with the original exception kept as the inner exception.
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_099", e));
            }
        }

        /// <summary>
        /// Cancels a running extraction. success becomes true after the local provider's
        /// CancelExtraction returns without throwing, or mirrors the sub-agent's own flag when it
        /// reports OK. It stays false on token rejection or any exception.
        /// </summary>
        public AgentServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken, Host host, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_280"));
                }
                if (host == null)
                {
                    // Acts on the provider created by the last local InitializeStream, passing
                    // exchangeSessionToken so the provider can pick the session.
                    ExchangeRestoreProvider.CancelExtraction(exchangeSessionToken);
                    success = true;
                }
                else
                {
                    bool subAgentSuccess = false;
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreCancelExtraction(sessionToken, exchangeSessionToken, out subAgentSuccess); });

                    // Same conversion as in the progress call: code 371 carries the sub-agent
                    // result and is wrapped by code 100 in the catch.
                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        throw new Exception($"ALTERR_AGENTSERVICE_371|^|{subAgentServiceReturn.ReturnResult}");
                    }

                    // The agent reports whatever flag the sub-agent returned, so success can be
                    // false even though the overall result is OK.
                    success = subAgentSuccess;
                }

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_100", e));
            }
        }

        /// <summary>
        /// Queues the given Exchange items for extraction in the session. The list is passed
        /// unchanged to the provider or sent to the sub-agent. A null or empty list is not checked
        /// here, so how it is handled depends on the receiver.
        /// </summary>
        public AgentServiceReturn ExchangeQueueExtractItems(string sessionToken, Host host, List<ExchangeItemID> items, Guid exchangeSessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_281"));
                }
                if (host == null)
                {
                    // The local queue lives in the provider instance held by the field, so
                    // re-initializing locally replaces that instance.
                    ExchangeRestoreProvider.QueueExtractItems(items, exchangeSessionToken);
                }
                else
                {
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    // This operation has no out value, so only the return result is captured and
                    // checked.
                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeQueueExtractItems(sessionToken, items, exchangeSessionToken); });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        throw new Exception($"ALTERR_AGENTSERVICE_372|^|{subAgentServiceReturn.ReturnResult}");
                    }
                }

                // OK here means the items were accepted for queuing, not that extraction finished;
                // progress comes from ExchangeItemLevelRestoreGetExtractionProgress.
                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_101", e));
            }
        }

        /// <summary>
        /// Starts an Exchange item-level restore session over a backup and returns its session
        /// token. The local path assigns a new ExchangeRestoreProvider before initializing it, so
        /// later local calls with a null host work against this instance. The field no longer
        /// refers to any earlier local instance.
        /// </summary>
        public AgentServiceReturn ExchangeItemLevelRestoreInitializeStream(string sessionToken, Host host, string backupDrivePath, string dtrestorePath, DateTime timestamp, string edbLocation, bool encrypted, string password, bool isHyperV, BackupLocation backupLocation, out Guid exchangeSessionToken)
        {
            // This default is what the caller receives if the method returns before an out token
            // is produced.
            exchangeSessionToken = new Guid();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_282"));
                }
                // When the backup is encrypted and the password is blank or whitespace only, the
                // master encryption key is used instead. A null password with encrypted set makes
                // Trim throw, which ends in EXCEPTION.
                if (encrypted && password.Trim().Equals(string.Empty))
                {
                    //The password wasn't supplied, get master key
                    MasterEncryptionKey encKey;
                    // The lookup reuses the caller's session token, and only an EXCEPTION result
                    // aborts. Its key then replaces the password for both the local and the
                    // sub-agent path.
                    if (ConfigGetMasterEncryptionKey(sessionToken, out encKey).ReturnResult == AgentServiceReturnResult.EXCEPTION)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_373");
                    }
                    password = encKey.Key;
                }
                if (host == null)
                {
                    // A new provider built from the EXEPATH constant is created on every local
                    // initialization, before InitializeStream fills in the out token.
                    ExchangeRestoreProvider = new Lannoto.Providers.Exchange.ExchangeRestoreProvider(Lannoto.Providers.Exchange.ExchangeRestoreProvider.EXEPATH);
                    ExchangeRestoreProvider.InitializeStream(backupDrivePath, dtrestorePath, timestamp, edbLocation, encrypted, password, isHyperV, backupLocation, out exchangeSessionToken);
                }
                else
                {
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // Seeded with a new Guid; the sub-agent's out value replaces it once the
                    // callback runs.
                    Guid subAgentExchangeSessionToken = Guid.NewGuid();

                    // Only this forwarding call passes SubAgentServiceTimeoutType.Restore, with
                    // null as the third argument. The other calls here use the two-argument form
                    // of OpenConnection.
                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreInitializeStream(sessionToken, backupDrivePath, dtrestorePath, timestamp, edbLocation, encrypted, password, isHyperV, backupLocation, out subAgentExchangeSessionToken); }, null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.Restore);

                    // The token is copied before the result check. If the sub-agent returns a
                    // non-OK result, the out parameter still holds the token it set, even though
                    // the call reports EXCEPTION with code 374 inside 102.
                    exchangeSessionToken = subAgentExchangeSessionToken;
                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        throw new Exception($"ALTERR_AGENTSERVICE_374|^|{subAgentServiceReturn.ReturnResult}");
                    }
                }
                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_102", e));
            }
        }

        /// <summary>
        /// Resets Exchange restore state without a session token argument: locally on the provider
        /// as a whole, remotely through the sub-agent. success is true only when the local Reset
        /// returns or the sub-agent reports OK with a true flag.
        /// </summary>
        public AgentServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, Host host, out bool success)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_283"));
                }
                if (host == null)
                {
                    // The same provider instance stays in the field after Reset; only
                    // InitializeStream assigns a new one.
                    ExchangeRestoreProvider.Reset();
                    success = true;
                }
                else
                {
                    bool subAgentSuccess = false;
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreReset(sessionToken, out subAgentSuccess); });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        // Code 375 carries the sub-agent result and is wrapped by 103 in the
                        // catch.
                        throw new Exception($"ALTERR_AGENTSERVICE_375|^|{subAgentServiceReturn.ReturnResult}");
                    }

                    success = subAgentSuccess;
                }

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_103", e));
            }
        }

        /// <summary>
        /// Releases the Exchange restore resources. The local path casts the provider to
        /// IDisposable and disposes it. The field keeps the disposed instance until the next local
        /// InitializeStream assigns a new one.
        /// </summary>
        public AgentServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, Host host, out bool success)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_284"));
                }
                if (host == null)
                {
                    ((IDisposable)ExchangeRestoreProvider).Dispose();
                    // success is set only after Dispose returns; an exception from Dispose leaves
                    // it false and yields EXCEPTION.
                    success = true;
                }
                else
                {
                    bool subAgentSuccess = false;
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreDispose(sessionToken, out subAgentSuccess); });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        throw new Exception($"ALTERR_AGENTSERVICE_376|^|{subAgentServiceReturn.ReturnResult}");
                    }

                    // The sub-agent disposes its own provider; this agent only relays the flag.
                    success = subAgentSuccess;
                }

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_104", e));
            }
        }

        /// <summary>
        /// Lists the child nodes of nodeId in the session's Exchange tree. On token rejection or
        /// any exception the caller gets the empty list created first, not null.
        /// </summary>
        public AgentServiceReturn GetExchangeSubfolders(string sessionToken, Host host, string nodeId, Guid exchangeSessionToken, out List<ExchangeTreeNode> exchangeTreeNodeList)
        {
            exchangeTreeNodeList = new List<ExchangeTreeNode>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_285"));
                }
                if (host == null)
                {
                    // The provider's returned list is handed back as is, with no copying or
                    // filtering here.
                    exchangeTreeNodeList = ExchangeRestoreProvider.GetSubfolders(nodeId, exchangeSessionToken);
                }
                else
                {
                    List<ExchangeTreeNode> subAgentExchangeTreeNodeList = new List<ExchangeTreeNode>();
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.GetExchangeSubfolders(sessionToken, nodeId, exchangeSessionToken, out subAgentExchangeTreeNodeList); });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        throw new Exception($"ALTERR_AGENTSERVICE_377|^|{subAgentServiceReturn.ReturnResult}");
                    }

                    // The sub-agent's list is taken as returned, and only after the OK check.
                    exchangeTreeNodeList = subAgentExchangeTreeNodeList;
                }

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_105", e));
            }
        }

        /// <summary>
        /// Clears the list of items queued for extraction in the session, undoing earlier
        /// ExchangeQueueExtractItems calls.
        /// </summary>
        public AgentServiceReturn ExchangeItemLevelRestoreResetExtractionList(string sessionToken, Host host, Guid exchangeSessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_286"));
                }

                if (host == null)
                {
                    ExchangeRestoreProvider.ResetExtractList(exchangeSessionToken);
                }
                else
                {
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreResetExtractionList(sessionToken, exchangeSessionToken); });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        // Code 378 carries the sub-agent result and is wrapped by 106 in the
                        // catch.
                        throw new Exception($"ALTERR_AGENTSERVICE_378|^|{subAgentServiceReturn.ReturnResult}");
                    }
                }

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_106", e));
            }
        }

        /// <summary>
        /// Sorts the session's active mail list by the given column and direction. The error codes
        /// here are 429 for the token, 431 for the sub-agent and 433 for exceptions, so log
        /// searches must use these values.
        /// </summary>
        public AgentServiceReturn ExchangeItemLevelRestoreSortActiveMailList(string sessionToken, Host host, ExchangeColumn column, bool isAscending, Guid exchangeSessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_429"));
                }

                if (host == null)
                {
                    // The sort changes provider state; nothing is returned, and later reads
                    // reflect the new order.
                    ExchangeRestoreProvider.SortActiveMailList(column, isAscending, exchangeSessionToken);
                }
                else
                {
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreSortActiveMailList(sessionToken, column, isAscending, exchangeSessionToken); });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        throw new Exception($"ALTERR_AGENTSERVICE_431|^|{subAgentServiceReturn.ReturnResult}");
                    }
                }

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_433", e));
            }
        }

        /// <summary>
        /// Returns the mailbox count for the session, or 0 on token rejection or any exception. Its
        /// codes are 430, 432 and 434, and the sub-agent call goes to
        /// ExchangeItemLevelRestoreGetCurrentMailboxCount.
        /// </summary>
        public AgentServiceReturn ExchangeItemLevelResotreGetCurrentMailboxCount(string sessionToken, Host host, Guid exchangeSessionToken, out int currentMailboxCount)
        {
            currentMailboxCount = 0;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_430"));
                }

                if (host == null)
                {
                    currentMailboxCount = ExchangeRestoreProvider.CurrentMailboxCount(exchangeSessionToken);
                }
                else
                {
                    int subAgentCurrentMailboxCount = 0;
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn subAgentServiceReturn = null;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    new Lannoto.SubAgent.Proxy.ProxyHelper<ISubAgentService>().OpenConnection(subAgentServiceConnectionDetails, serviceProxy => { subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreGetCurrentMailboxCount(sessionToken, exchangeSessionToken, out subAgentCurrentMailboxCount); });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.OK)
                    {
                        throw new Exception($"ALTERR_AGENTSERVICE_432|^|{subAgentServiceReturn.ReturnResult}");
                    }

                    // The count is copied only after the OK check, so a failing sub-agent leaves
                    // the default 0.
                    currentMailboxCount = subAgentCurrentMailboxCount;
                }

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_434", e));
            }
        }
        #endregion

        #region agent queries

        /// <summary>
        /// Returns the files that were changed during this backup
        /// </summary>
        /// <param name="sessionToken">session token</param>
        /// <param name="archivedJobId">the archived job id</param>
        public AgentServiceReturn GetFileChangesForArchivedJob(string sessionToken, string archivedJobId, out List<Contracts.Data.Jobs.JobFile> files)
        {
            // files stays null on token rejection or failure, unlike the Exchange methods, which
            // hand back empty objects.
            files = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_288"));

                // Loads the archived job by id and copies its JobFiles into a new list. A null job
                // or a null JobFiles collection throws here, which is reported as EXCEPTION with
                // files still null.
                files = ArchivedJobProvider.Get(archivedJobId).JobFiles.ToList();

                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_108", ex));
            }
        }

        /// <summary>
        /// Begins a query for archived jobs
        /// </summary>
        /// <param name="sessionToken">session token</param>
        /// <param name="queryToken">(out) the query token</param>
        /// <param name="from">from date</param>
        /// <param name="to">to date</param>
        /// <param name="parameters">the query parameters</param>
        public AgentServiceReturn BeginJobHistoryQuery(string sessionToken, out string queryToken, DateTime? from, DateTime? to, Contracts.Data.Jobs.ArchivedJobQueryParameters parameters)
        {
            // queryToken stays null unless BeginQuery returns.
            queryToken = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(AgentServiceReturnResult.INVALID_TOKEN, new Exception("ALTERR_AGENTSERVICE_289"));

                // The nullable from and to dates and the parameters are passed straight through;
                // how a missing bound is treated is left to ArchivedJobProvider.BeginQuery.
                queryToken = ArchivedJobProvider.BeginQuery(from, to, parameters);
                return Response.Map(AgentServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.EXCEPTION, new Exception("ALTERR_AGENTSERVICE_109", ex));
            }
        }
        #endregion
    }
}
