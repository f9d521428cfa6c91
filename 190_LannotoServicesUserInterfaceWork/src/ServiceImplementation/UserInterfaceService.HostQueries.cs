/*
 * Host lookups and updates for the user-interface service. Each method opens an agent-service
 * connection through proxy.OpenConnection with the session's connection details and token, and
 * sends one or two agent calls inside the delegate. Results are captured in local variables and
 * read after OpenConnection returns, so the code relies on the delegate running before that call
 * returns. The outcome is turned into a SimpleResponse by ResponseMapper, usually with a JSON
 * payload. Every method except HostsExist catches exceptions, logs them through logProvider.Trace
 * and returns a ServerError failure with its own error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity, IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing, IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat, IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Succeeds only when none of the given host names is already configured. It asks the agent
        /// which names exist and receives a dictionary keyed by int. Unlike the other methods here,
        /// it has no try/catch, so exceptions reach the caller.
        /// </summary>
        public SimpleResponse HostsExist(IEnumerable<string> hostNames)
        {
            ServiceReturn existsResult = null;
            Dictionary<int, Host> existingHosts = null;
            this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy)
            {
                existsResult = serviceProxy.ConfigHostExists(Session.Instance.SessionToken, hostNames.ToList(), out existingHosts);
            });
            // The null-conditional comparison is false when existingHosts is null, so a missing
            // dictionary counts as a failure. Only a non-null, empty dictionary together with an
            // OK result is a success.
            if (existsResult.ReturnResult == ServiceReturnResult.OK && existingHosts?.Count == 0)
            {
                // The success payload is the JSON literal true.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(true));
            }
            // This path also runs when the agent answered OK but some hosts already exist, so the
            // reported result can be OK. The payload lists the keys of the existing hosts. For
            // example, if the agent returns {3: host}, the payload is "[3]". When there is no
            // dictionary, the payload is "[]".
            return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_043", existsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(existingHosts?.Keys.ToList() ?? new List<int>()), this.logProvider, MethodBase.GetCurrentMethod().Name, existsResult);
        }

        /// <summary>
        /// Adds the host to the configuration and then returns its authentication token as a plain
        /// string, not as JSON.
        /// </summary>
        public SimpleResponse GetHostAuthenticationToken(HostBrief hostBrief)
        {
            try
            {
                ServiceReturnResults<string> authResult = null;
                ServiceReturn saveResult = new ServiceReturn();
                string authToken = string.Empty;
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy)
                {
                    // The host is added before the token is requested, because the token lookup
                    // uses hostBrief.HostLabel and runs only after the add succeeds.
                    saveResult = serviceProxy.ConfigHostAdd(Session.Instance.SessionToken, HostMapper.BasicMap(hostBrief));
                    if (saveResult.ReturnResult == ServiceReturnResult.OK)
                    {
                        authResult = serviceProxy.ConfigGetHostAuthenticationToken(Session.Instance.SessionToken, hostBrief.HostLabel);
                        if (authResult.ReturnResult == ServiceReturnResult.OK)
                        {
                            // Only the first string of ReturnData is used. If that sequence is
                            // empty, First throws, and the catch block returns error 045.
                            authToken = authResult.ReturnData.First<string>();
                        }
                    }
                });
                // A failure from either the add or the token request leads to error 044, which is
                // reported with authResult's result and details.
                if (saveResult.ReturnResult != ServiceReturnResult.OK || authResult.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_044", authResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", this.logProvider, MethodBase.GetCurrentMethod().Name, authResult);
                }
                return ResponseMapper.MapSuccess(authToken);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_045", ServiceReturnResult.ServerError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Returns the configured hosts as a sorted JSON array of HostBrief. The four flags and
        /// hostType are passed unchanged to ConfigGetHosts.
        /// </summary>
        public SimpleResponse GetHosts(bool checkType, int hostType, bool loadClusterDetails, bool checkConnectedLocations, bool includeRestoreHost)
        {
            try
            {
                List<Host> hostList = new List<Host>();
                ServiceReturnResults<Host> hostsResult = null;
                ServiceReturn licenseReturn = null;
                List<HostBrief> list = new List<HostBrief>();
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy)
                {
                    hostsResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, (int)hostType, loadClusterDetails, checkConnectedLocations, includeRestoreHost);
                    if (hostsResult.ReturnResult == ServiceReturnResult.OK)
                    {
                        hostList.AddRange(hostsResult.ReturnData);
                    }
                });
                if (hostsResult.ReturnResult == ServiceReturnResult.OK)
                {
                    // Each Host is converted with HostMapper.Map, and the list is ordered by
                    // HostMapper.Sort before it is serialized.
                    list.AddRange(hostList.Select(HostMapper.Map));
                }
                if (hostsResult.ReturnResult != ServiceReturnResult.OK)
                {
                    // Error code 046, and 047 in the catch block, are the same codes GetHostsBase
                    // uses, so the caller cannot tell which of the two methods failed.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_046", hostsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", this.logProvider, MethodBase.GetCurrentMethod().Name, hostsResult);
                }
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(HostMapper.Sort(list)));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_047", ServiceReturnResult.ServerError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// A lighter form of GetHosts. It fetches HostBase records, maps them to HostBaseBrief and
        /// returns them as a JSON array.
        /// </summary>
        public SimpleResponse GetHostsBase(bool includeRestoreHost)
        {
            try
            {
                ServiceReturn<IEnumerable<HostBase>> hostsResult = null;
                List<HostBaseBrief> list = new List<HostBaseBrief>();
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy)
                {
                    hostsResult = serviceProxy.ConfigGetHostsBase(Session.Instance.SessionToken, includeRestoreHost);
                });
                if (hostsResult.ReturnResult == ServiceReturnResult.OK)
                {
                    list.AddRange(hostsResult.ReturnData.Select(HostMapper.Map));
                }
                if (hostsResult.ReturnResult != ServiceReturnResult.OK)
                {
                    // Unlike GetHosts, the agent's return object is not passed on here; null is
                    // passed in its place.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_046", hostsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", this.logProvider, MethodBase.GetCurrentMethod().Name, null);
                }
                // Results are ordered ascending by HostLabel with the default string comparer.
                // OrderBy is lazy, so the ordering happens while the list is being serialized.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(list.OrderBy((HostBaseBrief o) => o.HostLabel)));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_047", ServiceReturnResult.ServerError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Sets a host's maximum concurrency, either for the primary location or for the offsite
        /// location. The value that was sent is returned as a string.
        /// </summary>
        public SimpleResponse SetHostConcurrency(string hostId, bool isPrimaryLocation, bool concurrencyEnabled)
        {
            try
            {
                // A null or empty hostId is rejected with error 447 before any connection is
                // opened.
                if (string.IsNullOrEmpty(hostId))
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_447", ServiceReturnResult.ServerError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null, null, null);
                }
                ServiceReturn hostsResult = null;
                // The default limit is 1, which is also what is sent when concurrency is disabled.
                int maxConcurrency = 1;
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy)
                {
                    // For a primary location, enabling concurrency raises the limit to 4 and calls
                    // SetHostMaxConcurrency. For example, isPrimaryLocation true with
                    // concurrencyEnabled true sends 4 and returns "4". The early return keeps the
                    // offsite call from running as well.
                    if (isPrimaryLocation)
                    {
                        if (concurrencyEnabled)
                        {
                            maxConcurrency = 4;
                        }
                        hostsResult = serviceProxy.SetHostMaxConcurrency(Session.Instance.SessionToken, hostId, maxConcurrency);
                        return;
                    }
                    if (concurrencyEnabled)
                    {
                        maxConcurrency = 1;
                    }
                    // The offsite path uses a separate agent call, SetHostMaxOffsiteConcurrency.
                    hostsResult = serviceProxy.SetHostMaxOffsiteConcurrency(Session.Instance.SessionToken, hostId, maxConcurrency);
                });
                // Any result other than OK maps to error 448 and is reported as ServerError,
                // whatever the agent actually returned.
                if (hostsResult.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_448", ServiceReturnResult.ServerError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null, null, null);
                }
                return ResponseMapper.MapSuccess(maxConcurrency.ToString());
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_449", ServiceReturnResult.ServerError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null, null, null);
            }
        }
    }
}
