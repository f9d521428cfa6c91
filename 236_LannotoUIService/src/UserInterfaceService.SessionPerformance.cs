/*
 * Turns UI requests into calls on the agent service proxy and maps the raw agent data into the
 * brief objects the UI uses. Each public method first initializes the shared Session singleton,
 * then runs its proxy calls inside CallAgentService through an ExecuteActionHandle that carries a
 * description. The lambda captures locals and fills them through ref or out arguments, which is
 * how values leave the closure. The session token, the host flag and the Exchange session token
 * used by these calls all come from Session.Instance. RegisterConnection first tests the
 * connection, then registers it, and fills Session.Instance.Data only when registration succeeds.
 */
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using System;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region product update

        /// <summary>
        /// Checks if the local product version is the latest one
        /// </summary>
        /// <returns>An object containing the information about the update availability</returns>
        public UpdateRelease CheckForUpdate()
        {
            // Runs before the lambda reads Session.Instance.SessionToken, so the token is read
            // only after initialization.
            Session.Instance.Initialize();

            AgentServiceReturn checkForFutureResult = null;
            AgentServiceReturn waitSevenDaysResult = null;
            AgentServiceReturn checkForUpdateResult = null;

            // These defaults are what UpdateMapper receives for any value the proxy calls leave
            // unset.
            bool checkForFutureState = false;
            bool waitSevenDaysState = false;
            CheckForUpdateDetails checkForUpdateDetails = null;

            // The three calls run in order inside one action, and each ref argument writes back
            // into a captured local.
            CallAgentService(
                new ExecuteActionHandle("Check for product updates", (serviceProxy) =>
                {
                    checkForFutureResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, Globals.ProductUpdate_CheckForFuture, ref checkForFutureState);
                    waitSevenDaysResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, Globals.ProductUpdate_WaitSevenDays, ref waitSevenDaysState);
                    checkForUpdateResult = serviceProxy.CheckForUpdate(Session.Instance.SessionToken, ref checkForUpdateDetails);
                }));

            // The update details are combined with the two global flags, so the mapper sees both
            // the release data and the user's update preferences.
            var updateRelease = UpdateMapper.Map(checkForUpdateDetails, checkForFutureState, waitSevenDaysState);

            return updateRelease;
        }

        #endregion

        #region BDP/CBT connected machine

        /// <summary>
        /// Queries the Agent machine name and whether the Agent is providing remote management access.
        /// </summary>
        /// <param name="agentMachineName">the Agent machine</param>
        /// <returns>true if remote management is available, false otherwise</returns>
        public bool SameAsConnectedAgentMachine(string agentMachineName)
        {
            Session.Instance.Initialize();

            // Starts false, so the method returns false unless the proxy call sets the flag.
            bool lannotoRmmAvailable = false;

            CallAgentService(
                new ExecuteActionHandle("Check if same as connected agent machine name", (serviceProxy) =>
                {
                    // The name written back here only replaces the value in the parameter's local
                    // copy. The method's result depends on the RMM flag alone.
                    serviceProxy.GetAgentMachineName("", ref agentMachineName);
                    serviceProxy.IsLannotoRmmAvailable("", ref lannotoRmmAvailable);
                }));

            return lannotoRmmAvailable;
        }
        #endregion

        #region product diagnosys

        /// <summary>
        /// Reads three boolean diagnostic globals, and reads the email global only when gathering
        /// is enabled.
        /// </summary>
        public DiagnosticGlobalsBrief DiagnosticGlobals()
        {
            Session.Instance.Initialize();

            var diagnosticGlobalsBrief = new DiagnosticGlobalsBrief();

            AgentServiceReturn userEmailResult = null;
            AgentServiceReturn diagnosticsSeenResult = null;
            AgentServiceReturn gatherDiagnosticsResult = null;
            AgentServiceReturn sendAutoErrorReportResult = null;
            Global globalPair = null;
            bool gatherDiagnostics = false;
            bool diagnosticsSeen = false;
            bool sendAutoErrorReport = false;

            CallAgentService(
                new ExecuteActionHandle("Get diagnostic globals", (serviceProxy) =>
                {
                    // These calls must run in this order inside the lambda, because the check
                    // below uses the gatherDiagnostics value set by the second call.
                    diagnosticsSeenResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, "CBT_DiagnosticsSeen", ref diagnosticsSeen);
                    userEmailResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, "CBT_GatherDiagnostics", ref gatherDiagnostics);
                    sendAutoErrorReportResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, "CBT_SendAutoErrorReport", ref sendAutoErrorReport);

                    // When gathering is off, globalPair stays null and the email global is never
                    // requested.
                    if (gatherDiagnostics)
                    {
                        gatherDiagnosticsResult = serviceProxy.ConfigGetGlobalValue(Session.Instance.SessionToken, "CBT_DiagnosticsEmail", ref globalPair);
                    }
                }));

            diagnosticGlobalsBrief.Seen = diagnosticsSeen;
            diagnosticGlobalsBrief.GatherDiagnostics = gatherDiagnostics;
            diagnosticGlobalsBrief.SendAutoErrorReport = sendAutoErrorReport;

            // Both conditions are checked because globalPair can still be null when gathering is
            // on but the proxy returned no pair. In either case EmailAddress keeps its default.
            if (gatherDiagnostics && globalPair != null)
            {
                diagnosticGlobalsBrief.EmailAddress = globalPair.Value;
            }

            return diagnosticGlobalsBrief;
        }

        /// <summary>
        /// Mirrors DiagnosticGlobals. The seen and gathering flags are always written, and the
        /// email and auto-report keys are written or deleted depending on the gathering flag.
        /// </summary>
        public void DiagnosticGlobalsSave(DiagnosticGlobalsBrief diagnosticGlobalsBrief)
        {
            // The null check runs before the session is initialized, so a null argument throws
            // without touching the agent.
            if (diagnosticGlobalsBrief == null)
            {
                throw new Exception($"Error because '{nameof(diagnosticGlobalsBrief)}' is null");
            }

            Session.Instance.Initialize();

            AgentServiceReturn userEmailResult = null;
            AgentServiceReturn diagnosticsSeenResult = null;
            AgentServiceReturn gatherDiagnosticsResult = null;
            AgentServiceReturn sendAutoErrorReportResult = null;

            CallAgentService(
                new ExecuteActionHandle("Save diagnostic globals", (serviceProxy) =>
                {
                    // A single updated variable serves every call's out or ref argument, and each
                    // call overwrites it.
                    bool updated;
                    diagnosticsSeenResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, "CBT_DiagnosticsSeen", diagnosticGlobalsBrief.Seen, out updated);
                    userEmailResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, "CBT_GatherDiagnostics", diagnosticGlobalsBrief.GatherDiagnostics, out updated);

                    // With gathering on, the email and auto-report flag are stored. With gathering
                    // off, both keys are deleted, so a later DiagnosticGlobals call skips the
                    // email lookup.
                    if (diagnosticGlobalsBrief.GatherDiagnostics)
                    {
                        gatherDiagnosticsResult = serviceProxy.ConfigSetGlobalValue(Session.Instance.SessionToken, new Global { Key = "CBT_DiagnosticsEmail", Value = diagnosticGlobalsBrief.EmailAddress }, ref updated);
                        sendAutoErrorReportResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, "CBT_SendAutoErrorReport", diagnosticGlobalsBrief.SendAutoErrorReport, out updated);
                    }
                    else
                    {
                        serviceProxy.ConfigDeleteGlobal(Session.Instance.SessionToken, "CBT_DiagnosticsEmail");
                        serviceProxy.ConfigDeleteGlobal(Session.Instance.SessionToken, "CBT_SendAutoErrorReport");
                    }
                }));
        }
        #endregion

        #region item level restore

        /// <summary>
        /// Requests results for the virtual disk id held in the session's extract ruleset brief, on
        /// the host that Session.Instance.FlrConnectedToHost selects.
        /// </summary>
        public FileLevelRestoreResultBrief GetFileLevelRestoreResult()
        {
            Session.Instance.Initialize();

            // Pre-created so the mapper receives this empty result object if the proxy does not
            // replace it through the ref argument.
            var getResults = new Contracts.Data.FileLevelRestore.FileLevelRestoreResult();
            AgentServiceReturn getResultsResult = null;

            CallAgentService(
                new ExecuteActionHandle("Get item level restore result", (serviceProxy) =>
                {
                    getResultsResult = serviceProxy.ItemLevelRestoreGetResults(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, Session.Instance.FileLevelRestoreExtractRulesetBrief.VirtualDiskId, ref getResults);
                }));

            return FileLevelRestoreResultMapper.Map(getResults);
        }

        public ExchangeExtractionProgressBrief GetExchangeExtractionProgress()
        {
            Session.Instance.Initialize();

            // Pre-created so the ref argument starts with an instance, although the mapper reads
            // it only after a successful call.
            var exchangeExtractionProgress = new Contracts.Data.FileLevelRestore.ExchangeExtractionProgress();
            AgentServiceReturn getExchangeExtractionProgressResult = null;

            CallAgentService(
                new ExecuteActionHandle("Get Exchange item level restore progress", (serviceProxy) =>
                {
                    // The Exchange session token is passed separately from the main session token.
                    getExchangeExtractionProgressResult = serviceProxy.ExchangeItemLevelRestoreGetExtractionProgress(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, ref exchangeExtractionProgress, Session.Instance.ExchangeSessionToken);
                }));

            // When the result is null or unsuccessful, this default is returned, so the UI sees
            // neither failed nor completed and treats the poll as still in progress.
            var exchangeExtractionProgressBrief = new ExchangeExtractionProgressBrief { Failed = false, Completed = false };
            if (getExchangeExtractionProgressResult != null && getExchangeExtractionProgressResult.Success)
            {
                exchangeExtractionProgressBrief = ExchangeExtractionProgressMapper.Map(exchangeExtractionProgress);
            }

            return exchangeExtractionProgressBrief;
        }
        #endregion

        #region msp

        /// <summary>
        /// Obtains the status of an MSP client
        /// </summary>
        /// <returns>A brief representation of an MSP status</returns>
        public MspStatusBrief MspGetStatus()
        {
            Session.Instance.Initialize();

            // mspStatus stays null if the proxy call does not set it, and MspStatusMapper.Map then
            // receives null.
            MspStatusBrief mspStatusBrief = null;
            MspStatus mspStatus = null;
            AgentServiceReturn mspStatusResult = null;

            CallAgentService(
                new ExecuteActionHandle("Retrieve MSP Status", (serviceProxy) =>
                {
                    mspStatusResult = serviceProxy.MspGetStatus(Session.Instance.SessionToken, ref mspStatus);
                }));

            mspStatusBrief = MspStatusMapper.Map(mspStatus);

            return mspStatusBrief;
        }
        #endregion

        #region connection

        public void RegisterConnection()
        {
            Session.Instance.Initialize();

            // Holds the test result first, and is then overwritten by the registration result, so
            // only registration decides whether session data is initialized.
            AgentServiceReturn result = null;

            // The test and the registration run as two separate agent actions, one after the
            // other.
            CallAgentService(
                new ExecuteActionHandle("Test agent connection", (serviceProxy) =>
                {
                    result = serviceProxy.TestConnection();
                }));

            AgentServiceSessionData agentServiceSessionData = null;
            string otherIpConnected = null;
            string protocolVersionRequired = null;
            string currentAgentProductVersion = null;

            CallAgentService(
                new ExecuteActionHandle("Register UI connection", (serviceProxy) =>
                {
                    // Sends the local protocol version, a null second argument and the default
                    // session type. The agent answers through four ref values.
                    result = serviceProxy.RegisterConnection(AgentServiceConnectionDetails.AgentProtocolVersion, null, default(AgentServiceSessionType), ref agentServiceSessionData, ref otherIpConnected, ref protocolVersionRequired, ref currentAgentProductVersion);
                }));

            // Session data is initialized only on a successful registration.
            if (result != null && result.Success)
            {
                Session.Instance.Data.Initialize(agentServiceSessionData);
            }

            // This check runs after session data may already have been initialized. A non-null IP
            // means another client holds the session, and the method throws.
            if (otherIpConnected != null)
            {
                throw new Errors.Exceptions.InternalServerError($"Session already open for IP {otherIpConnected}");
            }

            // A non-null required version means the protocol versions do not match. The message
            // shows both the local version and the remote version.
            if (protocolVersionRequired != null)
            {
                throw new Errors.Exceptions.InternalServerError($"Incompatible Agent version: Local: {AgentServiceConnectionDetails.AgentProtocolVersion} Remote: {protocolVersionRequired}");
            }
        }
        #endregion
    }
}
