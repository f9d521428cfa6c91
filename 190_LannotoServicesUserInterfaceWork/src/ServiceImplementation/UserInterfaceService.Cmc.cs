/*
 * Backs the user interface's list of console instances and its MSP registration actions. The
 * console-instance code keeps two lists on the shared Session object: the full set of instances,
 * and the instances already handed out in the current round. The full set is loaded from a
 * protected file in the profile folder whenever the session holds none. RetrieveAgentInstances
 * pages through that set five at a time, and StartCmcFromScratch empties both lists and the file;
 * both take cmcSessionLock before touching the lists. Each MSP method opens one agent-service
 * connection with the session token, captures the call's result inside the callback, and turns it
 * into a SimpleResponse carrying JSON or an empty string on success, or an error code on failure.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Static, so every UserInterfaceService object shares this one lock; it guards
        /// Session.Instance.CmcInstances and PolledCmcInstances, which both methods in this region
        /// read and replace.
        /// </summary>
        private static readonly object cmcSessionLock = new object();

        #region Public Functions
        /// <summary>
        /// Returns the next batch of at most five instances as a JSON array, remembering which ones
        /// were returned so the next call continues from there. With 12 instances and none
        /// excluded, successive calls return 5, 5 and 2. On the fourth call every instance is
        /// already polled, so the polled list is cleared and the first 5 come back again.
        /// </summary>
        public SimpleResponse RetrieveAgentInstances()
        {
            try
            {
                var count = 0;
                var returnInstances = new List<CmcInstanceSummaryBrief>();
                List<CmcInstanceBrief> sessionInstances;

                lock (cmcSessionLock)
                {
                    // A null or empty session list means the session was recycled or never loaded,
                    // so the list is reloaded from disk. This also happens after
                    // StartCmcFromScratch, which stores an empty list on disk.
                    if (Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.CmcInstances == null || Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.CmcInstances.Count == 0)
                    {
                        try
                        {
                            // Reads the instances persisted in minified form. If this throws, the
                            // inner catch logs and rethrows, and the outer catch turns it into the
                            // 335 failure.
                            var persistedInstances = fileProtector.UnprotectAndDeserialize<List<MinifiedCmcInstanceBrief>>(providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);
                            // With no persisted data, an empty list is returned, serialized as
                            // "[]", and the session list is left unchanged.
                            if (persistedInstances == null)
                            {
                                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(returnInstances));
                            }

                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "CP Instance or Session Recycle Detected. Reloading Instances.");
                            // Unwrap turns the minified form back into CmcInstanceBrief objects
                            // before they are stored on the session.
                            Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.CmcInstances = persistedInstances.Unwrap();

                            // Sorts by Label, then by server address, so the order of batches
                            // across calls is stable for the same data.
                            Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.CmcInstances = Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.CmcInstances
                                .OrderBy(x => x.Label)
                                .ThenBy(x => x.ConnectionDetails.ServerAddress)
                                .ToList();

                            // A reload starts a fresh round, because entries polled before the
                            // recycle would not match the reloaded objects by reference.
                            Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.PolledCmcInstances = new List<ICmcInstance>();
                        }
                        catch (Exception ex)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Loading CP Instances. Message: " + ex.Message);
                            throw;
                        }
                    }

                    // The deep copy is taken while the lock is held. The completeness check below
                    // works on this snapshot, while the batch loop reads the live session list.
                    sessionInstances = Lannoto.Services.UserInterface.Worker.Helpers.DeepClone.Copy(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.CmcInstances);
                }

                // If the copy is null, the result is an empty JSON array rather than a failure.
                if (sessionInstances == null)
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(returnInstances));
                }

                // The lock is taken again because the polled list is read and changed below, and
                // another call may have changed it since the first lock was released.
                lock (cmcSessionLock)
                {
                    var input = new List<ICmcInstance>(sessionInstances);
                    // Excluded instances are added to the already-polled ones, so an excluded
                    // instance counts as handled when deciding whether the round is over.
                    var returningButUnPolled = Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.PolledCmcInstances.Concat(
                        new List<ICmcInstance>(
                            sessionInstances.Where(x => x.Exclude)));

                    // If every instance is either polled or excluded (compared with
                    // CmcEqualityComparer, not by reference), the polled list is cleared and
                    // paging restarts from the first instance.
                    if (!input.Except(returningButUnPolled, new CmcEqualityComparer()).Any())
                    {
                        Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.PolledCmcInstances.Clear();
                    }

                    // Walks the live, sorted session list and picks instances not yet in the
                    // polled list. Each picked instance is mapped to a summary for the response
                    // and added to the polled list, so the next call skips it.
                    foreach (var cmcInstance in Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.CmcInstances.Where(instance => !Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.PolledCmcInstances.Any(x => new CmcEqualityComparer().Equals(x, instance))))
                    {
                        returnInstances.Add(CentralMonitoringConsoleMapper.MapBrief(cmcInstance));
                        count++;
                        Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.PolledCmcInstances.Add(cmcInstance);
                        // Caps each response at five instances; anything left is returned by later
                        // calls.
                        if (count >= 5)
                        {
                            break;
                        }
                    }
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(returnInstances));
            }
            catch (Exception e)
            {
                // Any exception, including the rethrown load error, is logged and mapped to a
                // plain failure code without details.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_335");
            }
        }

        /// <summary>
        /// Resets the console instance list: it clears both session lists and overwrites the stored
        /// file with an empty minified list. A later RetrieveAgentInstances then reloads that empty
        /// list and returns "[]".
        /// </summary>
        public SimpleResponse StartCmcFromScratch()
        {
            try
            {
                lock (cmcSessionLock)
                {
                    // Both lists are replaced inside the lock, so a concurrent
                    // RetrieveAgentInstances sees either the old state or the fully cleared one.
                    Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.CmcInstances = new List<CmcInstanceBrief>();
                    Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.PolledCmcInstances = new List<ICmcInstance>();
                    try
                    {
                        // Writes an empty list rather than deleting the file, so the next load
                        // deserializes an empty list instead of getting null.
                        var minifiedInstances = CentralMonitoringConsoleMapper.Minify(new List<CmcInstanceBrief>());
                        fileProtector.SerializeAndProtect(minifiedInstances, providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);
                    }
                    catch (Exception ex)
                    {
                        // A save failure is logged and rethrown; the outer catch maps it to 337,
                        // even though the session lists have already been cleared.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Saving CP Instance List. Message: " + ex.Message);
                        throw;
                    }
                }

                return ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_337");
            }
        }
        #endregion

        #region Msp Functions

        /// <summary>
        /// Checks the given MSP credentials through the agent service and returns the mapped
        /// connection status as JSON.
        /// </summary>
        public SimpleResponse MspTestConnection(MspCredentialBrief mspCredentials)
        {
            try
            {
                ServiceReturn<MspStatus> mspTestConnectionResult = null;
                MspStatus mspStatus = null;

                // The callback runs against the opened service proxy, and the result is read from
                // the captured locals after OpenConnection returns. If the result was never
                // assigned, the dereference below throws and ends in the outer catch.
                proxy.OpenConnection(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    mspTestConnectionResult = serviceProxy.MspTestConnection(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.SessionToken, mspCredentials.EntityId, mspCredentials.PortalKeyOrUsername, mspCredentials.Password);
                    if (mspTestConnectionResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        mspStatus = mspTestConnectionResult.ReturnObject;
                    }
                });

                // The status is only captured on success, so it is only dereferenced on that
                // branch.
                if (mspTestConnectionResult.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(mspStatus.MapTestConnection()));
                }

                // An in-band failure passes the service result, display type and severity to
                // MapFail for detailed reporting. The exception path below uses the same code,
                // 411, without those details.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_411", mspTestConnectionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, mspTestConnectionResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_411");
            }
        }

        /// <summary>
        /// Connects the agent to the MSP with the given credentials; allowManagement is passed
        /// through unchanged.
        /// </summary>
        public SimpleResponse MspConnect(MspCredentialBrief mspCredentials, bool allowManagement)
        {
            try
            {
                ServiceReturn mspConnectResult = null;

                proxy.OpenConnection(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Virtual machine templates are reset on the same connection before
                    // connecting. The result of this call is not checked, so a failure here does
                    // not stop MspConnect from being attempted.
                    serviceProxy.ResetAllVirtualMachineTemplates(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.SessionToken);
                    mspConnectResult = serviceProxy.MspConnect(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.SessionToken, mspCredentials.EntityId, mspCredentials.PortalKeyOrUsername, mspCredentials.Password, allowManagement);
                });

                if (mspConnectResult.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }

                var errorCode = "ALTERR_USERINTERFACESERVICE_412";
                // One specific provider error code among the returned message items, matched
                // case-insensitively, switches the reported error to 419; any other failure
                // reports 412.
                if (mspConnectResult.ReturnMessage.Items.Any(x => x.ErrorCode.Equals("ALTERR_MSPAPICLIENTPROVIDER_003", StringComparison.OrdinalIgnoreCase)))
                {
                    errorCode = "ALTERR_USERINTERFACESERVICE_419";
                }

                return ResponseMapper.MapFail(errorCode, mspConnectResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, mspConnectResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_412");
            }
        }

        /// <summary>
        /// Stores the connection status as a global configuration value under a fixed key; for
        /// example, 2 is stored as the string "2".
        /// </summary>
        public SimpleResponse MspSetGlobals(int currentConnectionStatus)
        {
            try
            {
                ServiceReturn mspGlobalResult = null;
                bool success = false;
                proxy.OpenConnection(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    mspGlobalResult = serviceProxy.ConfigSetGlobalValue(
                        Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.SessionToken,
                        new Contracts.Data.Config.Global
                        {
                            Key = "MSP_Connection_Status",
                            Value = currentConnectionStatus.ToString()
                        },
                        out success);
                });

                // Success needs both the service result and the out flag; a successful call that
                // reports false for the flag still maps to 413.
                if (mspGlobalResult.ReturnResult == ServiceReturnResult.Success && success == true)
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }

                // An in-band failure reports 413 with details, while an exception reports 414, so
                // the two cases can be told apart.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_413", mspGlobalResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, mspGlobalResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_414");
            }
        }

        /// <summary>
        /// Reads the first global stored under the same key that MspSetGlobals writes, and returns
        /// its value as JSON.
        /// </summary>
        public SimpleResponse MspGetCurrentGlobals()
        {
            try
            {
                ServiceReturn<Contracts.Data.Config.Global> mspGlobalResult = null;
                Contracts.Data.Config.Global @global = null;
                proxy.OpenConnection(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    mspGlobalResult = serviceProxy.ConfigGetFirstGlobalValueByKey(
                        Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.SessionToken,
                        "MSP_Connection_Status");
                    if (mspGlobalResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        @global = mspGlobalResult.ReturnObject;
                    }
                });


                if (mspGlobalResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // If no global was returned, the null-conditional gives null, which serializes
                    // as "null". A stored "2" serializes as the JSON string "\"2\"".
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(@global?.Value));
                }

                // An in-band failure reports 415 with details; an exception reports 416.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_415", mspGlobalResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, mspGlobalResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_416");
            }
        }


        /// <summary>
        /// Unregisters the agent from the MSP; the caller's challenge credentials are converted to
        /// the service contract type before the call.
        /// </summary>
        public SimpleResponse MspUnregister(SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief)
        {
            try
            {
                ServiceReturn mspUnregisterResult = null;
                proxy.OpenConnection(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    mspUnregisterResult = serviceProxy.MspUnregister(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.SessionToken,
                        securityChallengeCredentialsBrief.ToSecurityChallengeCredentials());
                });

                if (mspUnregisterResult.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }

                // An in-band failure reports 417 with details; an exception reports 418.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_417", mspUnregisterResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, mspUnregisterResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_418");
            }
        }

        /// <summary>
        /// Asks the agent service to reconnect to the MSP using only the session token. An in-band
        /// failure reports 434 with details; an exception reports 435.
        /// </summary>
        public SimpleResponse MspReconnect()
        {
            try
            {
                ServiceReturn mspReconnectResult = null;
                proxy.OpenConnection(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    mspReconnectResult = serviceProxy.MspReconnect(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.SessionToken);
                });

                if (mspReconnectResult.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_434", mspReconnectResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, mspReconnectResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_435");
            }
        }

        /// <summary>
        /// Fetches the text shown when registering, plus the beta flag, and returns both as one
        /// JSON object.
        /// </summary>
        public SimpleResponse RetrieveRegisterWelcomeMessage()
        {
            try
            {
                ServiceReturn<bool> mspWelcomeMessageResult = null;
                bool isBeta = false;
                string message = string.Empty;
                proxy.OpenConnection(Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The beta flag and message come back through out parameters written into the
                    // captured locals. If the call fails, they keep their defaults, false and an
                    // empty string, but are not used on that path.
                    mspWelcomeMessageResult = serviceProxy.MspConfigGetWelcomeMessageDetails(
                        Lannoto.Services.UserInterface.Worker.Helpers.Session.Instance.SessionToken,
                        out isBeta,
                        out message
                    );
                });

                if (mspWelcomeMessageResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // The two out values are combined into a single brief so the caller gets one
                    // JSON object. An in-band failure reports 420 with details; an exception
                    // reports 421.
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(new CmcWelcomeMessageBrief
                    {
                        IsBeta = isBeta,
                        Message = message
                    }));
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_420", mspWelcomeMessageResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, mspWelcomeMessageResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_421");
            }
        }

        #endregion
    }
}
