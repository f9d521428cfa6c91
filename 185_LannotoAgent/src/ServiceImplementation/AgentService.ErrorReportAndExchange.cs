/*
 * Exposes the agent's error-report and Exchange item-level restore operations to service clients.
 * Each operation checks the session token first and turns any exception into a GeneralError
 * response carrying a code specific to that method. GenerateErrorReport builds a fresh
 * ErrorReportManager in a shared property, and GetNextErrorReportBytes and AbortErrorReport then
 * act on that same instance. The manager's completion event queues a callback for clients.
 * Exchange operations take a Host: null runs the work here through the shared
 * ExchangeRestoreProvider that ExchangeItemLevelRestoreInitialize creates, while a non-null host
 * forwards the same call to that host's sub-agent through a proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using Lannoto.Agent;
using Lannoto.Agent.Interface;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.VirtualMachines;
using Lannoto.Contracts.Interfaces.Agent;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Hosts;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Tasks;
using Lannoto.Contracts.Interfaces.Transfer;
using Lannoto.Contracts.Interfaces.VirtualMachines;
using Lannoto.Contracts.Interfaces.VirtualMachines.VirtualServerProviders.Common;
using Lannoto.Providers.Config.Linq2SqlConfiguration;
using Lannoto.Resources.Strings;
using Lannoto.SubAgent.Proxy;

namespace Lannoto.Agent.ServiceImplementation
{
    using Lannoto.Contracts.Data.Enums;
    using Lannoto.Hosts.WCF.Models;
    using Lannoto.Providers.Config;
    using Lannoto.Providers.Exchange;
    using Lannoto.Providers.ErrorReport;
    using Lannoto.SubAgent.Interface;
    using Lannoto.SubAgent.Interface.Data;
    using Contracts.Data.Config.Backup;
    using Mappers;
    using Data = Lannoto.Agent.Interface.Data;

    public partial class AgentService : IAgentService, IAgentBackupOperations, IAgentConfiguration,
        IAgentConnectionManagement, IAgentDriveManagement, IAgentErrorHistory, IAgentFileSystem,
        IAgentHistory, IAgentHostEnvironment, IAgentInstantBoot, IAgentItemLevelRestore,
        IAgentJobManagement, IAgentJobScheduling, IAgentLicensing, IAgentMaintenance, IAgentMigrate,
        IAgentNotifications, IAgentOffsiteCopyOperations, IAgentProgress, IAgentQueries,
        IAgentRestoreOperations, IAgentVirtualMachineSummary, IAgentReports, IAgentCallbacks,
        IAgentInstallers, IAgentExchangeItemLevelRestore, IAgentCharts, IAgentCentralMonitoringConsole, IAgentErrorReport,
        IAgentMspLink
    {
        /// <summary>
        /// Starts an error report for the local hosts stored in configuration. Success only means
        /// the manager's GenerateErrorReport call returned without throwing; the finished report is
        /// announced separately through ReportCompletedHandler.
        /// </summary>
        public Data.AgentServiceReturn GenerateErrorReport(string sessionToken,
                List<string> hostIds, ReportSettings reportSettings,
                ReportUserDetails reportUserDetails)
        {
            // Every failure below, whether in the database, the filtering or the manager, ends in
            // the catch and comes back as GeneralError rather than as a fault to the caller.
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_429"));

                // The host list is filled inside the database scope and used after the context and
                // unit of work are disposed, so it must hold materialised objects and not a lazy
                // query.
                var hosts = new List<Host>();
                using (var context = configProvider.DbContext)
                {
                    using (var unitOfWork = context.CreateUnitOfWork())
                    {
                        // ToList runs the query while the unit of work is still open, so the Where
                        // filters below work on an in-memory list.
                        var allHosts = unitOfWork.Hosts.Get(HostType.Generic).ToList();

                        // A null hostIds selects every Local host. A list narrows the result to
                        // Local hosts whose ID equals one of its entries, so ["A"] yields at most
                        // the Local host with ID "A". An empty list yields no hosts, and the
                        // manager is still called with that empty list.
                        hosts.AddRange(hostIds == null
                            ? allHosts.Where(host => host.HostType == HostType.Local)
                            : allHosts.Where(
                                host => host.HostType == HostType.Local &&
                                        hostIds.Any(x => x.Equals(host.ID))));
                    }
                }

                // create accessable provisions
                ErrorReportManager = new ErrorReportManager(logProvider,
                    providerFactory.ProfileFolderProvider, providerFactory.ErrorReportProvider);
                // The handler is attached to the newly created manager. Each call replaces the
                // ErrorReportManager property, so later Get and Abort calls reach only the latest
                // manager.
                ErrorReportManager.ReportCompletedHandler += ErrorReportManager_ReportCompletedHandler;
                ErrorReportManager.GenerateErrorReport(sessionToken, hosts, reportSettings,
                    reportUserDetails);
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception of the coded one, so the
                // mapped response carries both.
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_433", ex));
            }
        }

        /// <summary>
        /// Runs when the manager reports completion. It wraps the report details in a serialisable
        /// form and queues them as an ErrorReportCompleted callback argument for clients to
        /// collect.
        /// </summary>
        private void ErrorReportManager_ReportCompletedHandler(object sender, ReportCompletedEventArgs e)
        {
            try
            {
                var serializable = new ReportCompletedSerializable(e.ReportDetails);
                // AddArgumentToCallbackQueue signals failure by returning false rather than
                // throwing, so both outcomes are handled: false is traced here and exceptions in
                // the catch.
                var result = providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
                    new CallbackArgument(CallbackArgumentType.ErrorReportCompleted, serializable));
                if (!result)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodInfo.GetCurrentMethod().Name),
                        "Error Adding Error Report Completed Callback");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a failure to queue the callback never
                // propagates back into the manager that raised the event.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodInfo.GetCurrentMethod().Name),
                    "Error Adding Error Report Completed Callback", ex);
            }
        }

        /// <summary>
        /// Hands the caller the next segment of the report held by the current ErrorReportManager.
        /// It depends on GenerateErrorReport having set that property first; anything thrown,
        /// including a failed cast, maps to GeneralError.
        /// </summary>
        public Lannoto.Agent.Interface.Data.AgentServiceReturn GetNextErrorReportBytes(string sessionToken, out Contracts.Data.ErrorReport.SegmentTransport segmentTransport)
        {
            // The out value is assigned before the token check, so a denied or failed call still
            // returns an empty SegmentTransport instead of leaving it unset.
            segmentTransport = new Contracts.Data.ErrorReport.SegmentTransport();
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_429"));

                // The manager's result is cast to the contract type sent to clients; an object of
                // another type raises InvalidCastException, which the catch turns into
                // GeneralError.
                segmentTransport = (Contracts.Data.ErrorReport.SegmentTransport)ErrorReportManager.GetNextErrorReportBytes();

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_433", ex));
            }
        }

        /// <summary>
        /// Asks the current ErrorReportManager to stop the report tied to this session token. Like
        /// GetNextErrorReportBytes, it uses whatever manager the last GenerateErrorReport stored.
        /// </summary>
        public Lannoto.Agent.Interface.Data.AgentServiceReturn AbortErrorReport(string sessionToken)
        {
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_429"));

                ErrorReportManager.AbortErrorReport(sessionToken);
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_433", ex));
            }
        }

        /// <summary>
        /// Opens an Exchange database for item-level restore, either here or on the given host's
        /// sub-agent. The later Exchange calls in this class rely on this having run for the same
        /// host.
        /// </summary>
        public Data.AgentServiceReturn ExchangeItemLevelRestoreInitialize(string sessionToken, Host host, string edbpath, BackupLocation backupLocation)
        {
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_272"));

                // A null host means the restore runs on this machine. A new provider replaces any
                // earlier one in the shared property, and every later null-host call uses this
                // instance.
                if (host == null)
                {
                    ExchangeRestoreProvider = new ExchangeRestoreProvider(Lannoto.Providers.Exchange.ExchangeRestoreProvider.EXEPATH);
                    ExchangeRestoreProvider.Initialize(edbpath, backupLocation);
                }
                else
                {
                    // retVal is set only inside the callback passed to OpenConnection, so it stays
                    // null unless the proxy runs that callback; dereferencing it below then throws
                    // into the catch.
                    Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn retVal = null;
                    var proxy = new ProxyHelper<ISubAgentService>();
                    // The sub-agent is reached at the stored host address, with the host's
                    // authentication token used as the connection password. Every remote branch in
                    // this class builds the same details.
                    var connectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                        
                    // The sub-agent receives the same session token, database path and backup
                    // location that were given here.
                    proxy.OpenConnection(connectionDetails,
                        (serviceProxy) => { retVal = serviceProxy.ExchangeItemLevelRestoreInitialize(sessionToken, edbpath, backupLocation); });

                    // A remote result other than Success becomes an exception whose message
                    // appends the sub-agent's result after the separator. The catch then wraps
                    // that exception in this method's general code, so both codes reach the
                    // caller.
                    if (retVal.ReturnResult != SubAgentServiceReturnResult.Success)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_363|^|" + retVal.ReturnResult);
                    }
                }


                // On the remote path, Success here means only that the sub-agent reported Success;
                // nothing is kept locally about the remote session.
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_092", ex));
            }
        }

        /// <summary>
        /// Returns a page of preview items, starting at startItem with up to count entries, for the
        /// given Exchange session. It reads from the local provider or from the host's sub-agent.
        /// </summary>
        public Data.AgentServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken, Host host, int startItem, int count, out List<ExchangePreview> exchangePreviewList, Guid exchangeSessionToken)
        {
            // The empty list assigned here is what callers receive when the token is rejected or
            // any step fails.
            exchangePreviewList = new List<ExchangePreview>();
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_273"));
                if (host == null)
                {
                    // This uses the provider created by a local Initialize call; values are passed
                    // through unchanged, so paging limits are whatever the provider applies.
                    exchangePreviewList = ExchangeRestoreProvider.RetrievePreviewItems(startItem, count, exchangeSessionToken);
                }
                else
                {
                    // A separate variable receives the remote out value, because the out parameter
                    // of this method cannot be captured by the lambda.
                    var subAgentExchangePreviewList = new List<ExchangePreview>();
                    SubAgentServiceReturn subAgentServiceReturn = null;
                    var proxy = new ProxyHelper<ISubAgentService>();
                    var connectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    proxy.OpenConnection(connectionDetails,
                        (serviceProxy) =>
                        {
                            // The out argument is filled inside the callback and copied to the
                            // caller only after the result check, so a failed remote call leaves
                            // the caller's list empty.
                            subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreRetrievePreviewItems(sessionToken, startItem, count,
                                out subAgentExchangePreviewList, exchangeSessionToken);
                        });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.Success)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_364|^|" + subAgentServiceReturn.ReturnResult);
                    }

                    exchangePreviewList = subAgentExchangePreviewList;
                }
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_093", ex));
            }
        }

        /// <summary>
        /// Passes a preview request for the item identified by n to the local provider or to the
        /// sub-agent. It reports through success whether that request was accepted.
        /// </summary>
        public Data.AgentServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, Host host, string n, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_274"));
                if (host == null)
                {
                    ExchangeRestoreProvider.RequestPreviewItems(n, exchangeSessionToken);
                    // Locally, success is true whenever RequestPreviewItems returns without
                    // throwing; a throw skips this line and leaves success false.
                    success = true;
                }
                else
                {
                    bool subAgentSuccess = false;
                    SubAgentServiceReturn subAgentServiceReturn = null;
                    var proxy = new ProxyHelper<ISubAgentService>();
                    var connectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    proxy.OpenConnection(connectionDetails,
                        (serviceProxy) =>
                        {
                            subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreRequestPreviewItems(sessionToken, n, out subAgentSuccess, exchangeSessionToken);
                        });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.Success)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_365|^|" + subAgentServiceReturn.ReturnResult);
                    }

                    // Remotely, success is the sub-agent's own flag, copied only after its call
                    // reported Success.
                    success = subAgentSuccess;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_094", ex));
            }
        }

        /// <summary>
        /// Requests the child nodes of the tree node nodeId, with the same local and remote split
        /// and success handling as RequestPreviewItems.
        /// </summary>
        public Data.AgentServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, Host host, string nodeId, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_275"));
                if (host == null)
                {
                    ExchangeRestoreProvider.RequestTreeSubNodes(nodeId, exchangeSessionToken);
                    success = true;
                }
                else
                {
                    bool subAgentSuccess = false;
                    SubAgentServiceReturn subAgentServiceReturn = null;
                    var proxy = new ProxyHelper<ISubAgentService>();
                    var connectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    proxy.OpenConnection(connectionDetails,
                        (serviceProxy) =>
                        {
                            subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreRequestTreeSubNodes(sessionToken, nodeId, out subAgentSuccess, exchangeSessionToken);
                        });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.Success)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_366|^|" + subAgentServiceReturn.ReturnResult);
                    }
                    // The sub-agent's flag is copied only after the Success check, so a failed
                    // call still leaves success false.
                    success = subAgentSuccess;
                }
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_095", ex));
            }
        }

        /// <summary>
        /// Fetches up to max tree nodes after lastAcknowledgement and passes back the
        /// acknowledgement value that the provider or sub-agent reports. The inputs are forwarded
        /// unchanged.
        /// </summary>
        public Data.AgentServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, Host host, int max, long lastAcknowledgement, out long newAcknowledgement, out List<ExchangeTreeNode> exchangeTreeNodeList, Guid exchangeSessionToken)
        {

            exchangeTreeNodeList = new List<ExchangeTreeNode>();
            // Both out values are assigned before the token check, so a denied or failed call
            // yields an empty list and an acknowledgement of 0.
            newAcknowledgement = 0;

            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_276"));

                if (host == null)
                {
                    exchangeTreeNodeList = ExchangeRestoreProvider.RetrieveTreeNodes(max, lastAcknowledgement, out newAcknowledgement, exchangeSessionToken);
                }
                else
                {
                    var subAgentExchangeTreeNodeList = new List<ExchangeTreeNode>();
                    long subAgentNewAcknowledgement = 0;
                    SubAgentServiceReturn subAgentServiceReturn = null;
                    var proxy = new ProxyHelper<ISubAgentService>();
                    var connectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    proxy.OpenConnection(connectionDetails,
                        (serviceProxy) =>
                        {
                            subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreRetrieveTreeNodes(sessionToken, max, lastAcknowledgement, out subAgentNewAcknowledgement, out subAgentExchangeTreeNodeList, exchangeSessionToken );
                        });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.Success)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_367|^|" + subAgentServiceReturn.ReturnResult);
                    }
                    exchangeTreeNodeList = subAgentExchangeTreeNodeList;
                    // Both remote outputs are copied together only after the Success check, so the
                    // caller never sees nodes paired with a stale acknowledgement from a failed
                    // call.
                    newAcknowledgement = subAgentNewAcknowledgement;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_096", ex));
            }

        }

        /// <summary>
        /// Extracts the item at path for the given Exchange session, locally or on the host's
        /// sub-agent. success follows the same rules as in the preview requests.
        /// </summary>
        public Data.AgentServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, Host host, string path, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_277"));
                if (host == null)
                {
                    ExchangeRestoreProvider.Extract(path, exchangeSessionToken);
                    // Locally, reaching this line means Extract returned without throwing; an
                    // exception skips it, and success keeps its initial false.
                    success = true;
                }
                else
                {

                    bool subAgentSuccess = false;
                    SubAgentServiceReturn subAgentServiceReturn = null;
                    var proxy = new ProxyHelper<ISubAgentService>();
                    var connectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    proxy.OpenConnection(connectionDetails,
                        (serviceProxy) =>
                        {
                            subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreExtract(sessionToken, path, out subAgentSuccess, exchangeSessionToken);
                        });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.Success)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_368|^|" + subAgentServiceReturn.ReturnResult);
                    }
                    success = subAgentSuccess;

                }
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_097", ex));
            }
        }

        /// <summary>
        /// Retrieves the full message for item e in the given Exchange session, either from the
        /// local provider or from the host's sub-agent.
        /// </summary>
        public Data.AgentServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, Host host, ExchangeItemID e, out ExchangeEmail exchangeEmail, Guid exchangeSessionToken)
        {

            // A new empty ExchangeEmail is what callers receive on denial or error, rather than
            // null.
            exchangeEmail = new ExchangeEmail();
            try
            {
                // validation
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.AccountAccessDenied,
                        new Exception("ALTERR_AGENTSERVICE_278"));
                if (host == null)
                {
                    exchangeEmail = ExchangeRestoreProvider.GetFullEmail(e, exchangeSessionToken);
                }
                else
                {
                    var subAgentExchangeEmail = new ExchangeEmail();
                    SubAgentServiceReturn subAgentServiceReturn = null;
                    var proxy = new ProxyHelper<ISubAgentService>();
                    var connectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };

                    proxy.OpenConnection(connectionDetails,
                        (serviceProxy) =>
                        {
                            subAgentServiceReturn = serviceProxy.ExchangeItemLevelRestoreGetFullEmail(sessionToken, e, out subAgentExchangeEmail, exchangeSessionToken);
                        });

                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.Success)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_369|^|" + subAgentServiceReturn.ReturnResult);
                    }

                    // The remote email replaces the default only after the sub-agent reported
                    // Success.
                    exchangeEmail = subAgentExchangeEmail;
                }
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.GeneralError,
                    new Exception("ALTERR_AGENTSERVICE_098", ex));
            }

        }
    }
}
