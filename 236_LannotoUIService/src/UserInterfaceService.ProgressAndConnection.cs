/*
 * Reports restore progress, builds the activity stream and MSP link status, and manages connecting
 * to an agent and the console's saved connection file. Every agent call goes through
 * proxy.OpenConnection with a delegate that stores the call's return and out values in captured
 * locals, which are read after OpenConnection returns. The methods share the Session singleton:
 * the token, connection details and agent connection details written by AttemptConnect are read by
 * the other agent calls. The two restore progress methods poll only while their extracting flag is
 * set, and they clear it when work ends or an exception occurs. Failures come back as
 * SimpleResponse values built by ResponseMapper, not as thrown exceptions.
 */
namespace Lannoto.UI.Service
{

    #region Usings

    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Security.Principal;

    using Lannoto.Agent.Interface;
    using Lannoto.Agent.Interface.Data;
    using Lannoto.Agent.Proxy;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Resources.Strings;
    using Lannoto.UI.Service.Helpers;
    using Lannoto.UI.Service.Interface;
    using Lannoto.UI.Service.Interface.Dto;
    using Lannoto.UI.Service.Mappers;
    #endregion

    #region Service

    /// <summary>
    ///     The user interface service.
    /// </summary>
    public partial class UserInterfaceService : IUserInterfaceService
    {
        // Public methods and operators
        #region Public methods and operators

        /// <summary>
        /// The get file level restore progress.
        /// </summary> 
        /// <returns>
        /// The <see cref="FileLevelRestoreHeartbeatResult"/>.
        /// </returns>
        public FileLevelRestoreHeartbeatResult GetFileLevelRestoreProgress()
        {
            // Assigned only in the agent-error branch below, where it wraps the agent's error text
            // so MapFail can log it.
            AgentServiceReturn agentServiceReturn;

            try
            {
                // With no extraction in progress, polling does nothing: it returns success with a
                // null HeartbeatResult and makes no agent call.
                if (!Session.Instance.FileLevelRestoreExtracting)
                {
                    return new FileLevelRestoreHeartbeatResult
                                    {
                                        SimpleResponse =
                                            ResponseMapper.MapSuccess(string.Empty),
                                        HeartbeatResult = null
                                    };
                }

                // Both locals stay null unless the callback assigns them; a null here makes the
                // checks below throw, and the catch then clears the extracting flag.
                RestoreFileBrowserResult getResults = null;
                AgentServiceReturn getResultsResult = null;
                // The connection uses the agent details stored in Session by AttemptConnect, and
                // the call passes the session token from the same place.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService agentServiceClient)
                {
                    getResultsResult = agentServiceClient.GetFileLevelRestoreExtractionProgress(Session.Instance.SessionToken, out getResults);
                });

                // The agent's own error text is checked before the return code, so a batch with an
                // ErrorMessage fails with code 016 even if ReturnResult is OK.
                if (getResults.ErrorMessage != null)
                {
                    agentServiceReturn = new AgentServiceReturn(
                                AgentServiceReturnResult.ExceptionOccurred, getResults.ErrorMessage);

                    return new FileLevelRestoreHeartbeatResult
                                    {
                                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_016", AgentServiceReturnResult.ExceptionOccurred, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, agentServiceReturn),
                                        HeartbeatResult = null
                                    };
                }

                // A non-OK return fails with code 017 but leaves FileLevelRestoreExtracting set,
                // so the next poll asks the agent again.
                if (getResultsResult.ReturnResult != AgentServiceReturnResult.OK)
                {
                    return new FileLevelRestoreHeartbeatResult
                                    {
                                        SimpleResponse =
                                            ResponseMapper.MapFail(
                                                "ALTERR_USERINTERFACESERVICE_017",
                                                AgentServiceReturnResult.ExceptionOccurred,
                                                ErrorDisplayType.PageAlert,
                                                ErrorMessageSeverity.Error,
                                                string.Empty,
                                                logProvider,
                                                MethodBase.GetCurrentMethod().Name,
                                                getResultsResult),
                                        HeartbeatResult = null
                                    };
                }

                // Completion needs both EndOfResult and an empty batch. If EndOfResult arrives
                // with paths still in Result, they are reported as normal progress below, and
                // completion waits for a poll that returns no paths.
                if (getResults.EndOfResult && getResults.Result.Length == 0)
                {
                    // On completion the operation for the extracted virtual disk is ended. The
                    // running counters are reset so the next restore starts from zero, and
                    // clearing the flag turns further polls into no-ops.
                    this.EndOperation(Session.Instance.FileLevelRestoreExtractRulesetBrief.VirtualDiskId);
                    Session.Instance.FileLevelRestoreSuccessfulFiles = 0;
                    Session.Instance.FileLevelRestoreFailedFiles = 0;
                    Session.Instance.FileLevelRestoreExtracting = false;
                    return new FileLevelRestoreHeartbeatResult
                                    {
                                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                                        HeartbeatResult =
                                            new FileLevelRestoreHeartbeatBrief
                                                {
                                                    Completed = true
                                                }
                                    };
                }

                // The cast to double avoids integer division, and the int cast truncates. For
                // example, CurrentProgress 3 and MaxProgress 8 give 0.375 * 100 = 37.5, which
                // becomes 37.
                var progress = (int) (((double) getResults.CurrentProgress / getResults.MaxProgress) * 100);
                var fileBriefList = new List<ProcessedFileBrief>();
                // Each entry is a file path, optionally followed by '|' and an error text.
                foreach (var fileBrief in getResults.Result)
                {
                    var filePath = string.Copy(fileBrief);
                    var error = string.Empty;
                    // Only the first two parts are used, so error text with a further '|' is cut
                    // at that point. "a.txt|Access denied" gives path "a.txt" and error "Access
                    // denied". "a.txt|" gives an empty error and counts as a success.
                    if (filePath.Contains('|'))
                    {
                        var parts = filePath.Split('|');
                        filePath = parts[0];
                        error = parts[1];
                    }

                    // Any error messages as a string are treated as failed with that error message
                    // No error messages as a string is a success
                    // "SkippedFileException" (Hard coded C# exception type name - avoids object/dll dependency or bug within ProcessedFileBrief or Status transfer objects code design) - is a skipped file - different to a normal fail
                    if (error == string.Empty)
                    {
                        // A success carries no ErrorMessage.
                        fileBriefList.Add(
                            new ProcessedFileBrief
                            {
                                FilePath = filePath,
                                Progress = progress,
                                Status = ProcessedFileBriefStatus.Succeeded
                            });
                    }
                    else if (error == "SkippedFileException")
                    {
                        // The agent's marker is replaced by a fixed message. Skipped files are
                        // counted in neither total below.
                        fileBriefList.Add(
                            new ProcessedFileBrief
                            {
                                FilePath = filePath,
                                ErrorMessage = "You have chosen to skip this file",
                                Progress = progress,
                                Status = ProcessedFileBriefStatus.Skipped
                            });
                    }
                    else
                    {
                        // A failure keeps the agent's error text as its ErrorMessage.
                        fileBriefList.Add(
                            new ProcessedFileBrief
                            {
                                FilePath = filePath,
                                Progress = progress,
                                ErrorMessage = error,
                                Status = ProcessedFileBriefStatus.Failed
                            });
                    }
                }

                // The totals accumulate in Session across polls until completion resets them. A
                // batch of 2 succeeded, 1 failed and 1 skipped adds 2 to the successful total and
                // 1 to the failed total.
                Session.Instance.FileLevelRestoreSuccessfulFiles +=
                    fileBriefList.Count(x => x.Status == ProcessedFileBriefStatus.Succeeded);
                Session.Instance.FileLevelRestoreFailedFiles +=
                    fileBriefList.Count(x => x.Status == ProcessedFileBriefStatus.Failed);

                // Every brief in the batch carries the same batch-level percentage, which is also
                // set on the outer result.
                return new FileLevelRestoreHeartbeatResult
                                {
                                    Progress = progress,
                                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                                    HeartbeatResult =
                                        new FileLevelRestoreHeartbeatBrief
                                            {
                                                Completed = false,
                                                FileBriefList = fileBriefList,
                                                SuccessfulFiles = Session.Instance.FileLevelRestoreSuccessfulFiles,
                                                FailedFiles = Session.Instance.FileLevelRestoreFailedFiles
                                            }
                                };
            }
            catch (Exception exception)
            {
                // Any exception stops polling by clearing the flag, including a null result left
                // by the proxy callback. This MapFail overload is not given the log provider or
                // method name.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                Session.Instance.FileLevelRestoreExtracting = false;
                return new FileLevelRestoreHeartbeatResult
                                {
                                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_018", AgentServiceReturnResult.ExceptionOccurred, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty),
                                    HeartbeatResult = null
                                };
            }
        }

        /// <summary>
        /// The get exchange level restore progress.
        /// </summary>
        /// <returns>
        /// The <see cref="ExchangeLevelRestoreHeartbeatResult"/>.
        /// </returns>
        public ExchangeLevelRestoreHeartbeatResult GetExchangeLevelRestoreProgress()
        {
            try
            {
                // As with file-level restore, nothing is asked of the agent unless an Exchange
                // extraction is flagged as running.
                if (!Session.Instance.ExchangeLevelRestoreExtracting)
                {
                    return new ExchangeLevelRestoreHeartbeatResult
                    {
                        SimpleResponse =
                            ResponseMapper.MapSuccess(string.Empty),
                        ExchangeExtractionProgress = null
                    };
                }

                // These are assigned inside the callback and read after OpenConnection returns.
                ExchangeExtractionProgress exchangeExtractionProgress = null;
                AgentServiceReturn getExchangeExtractionProgressResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService agentServiceClient)
                {
                    getExchangeExtractionProgressResult = agentServiceClient.GetExchangeExtractionProgress(
                            Session.Instance.SessionToken,
                            out exchangeExtractionProgress);
                });

                // Unlike the file-level method, this passes the agent's actual ReturnResult to
                // MapFail. The extracting flag stays set, so polling continues.
                if (getExchangeExtractionProgressResult.ReturnResult != AgentServiceReturnResult.OK)
                {
                    return new ExchangeLevelRestoreHeartbeatResult
                               {
                                   ExchangeExtractionProgress = null,
                                   SimpleResponse = ResponseMapper.MapFail(
                                            "ALTERR_USERINTERFACESERVICE_019",
                                           getExchangeExtractionProgressResult.ReturnResult,
                                            ErrorDisplayType.PageAlert,
                                            ErrorMessageSeverity.Error,
                                            string.Empty,
                                            logProvider,
                                            MethodBase.GetCurrentMethod().Name,
                                            getExchangeExtractionProgressResult)
                               };
                }

                // When the agent reports the extraction has stopped, only the flag is cleared.
                // This last progress is still mapped and returned, so the caller sees the final
                // state, and later polls return the null no-op result.
                if (!exchangeExtractionProgress.Running)
                {
                    Session.Instance.ExchangeLevelRestoreExtracting = false;
                }

                return new ExchangeLevelRestoreHeartbeatResult
                {
                    ExchangeExtractionProgress =
                       ExchangeItemLevelRestoreMapper.Map(exchangeExtractionProgress, false),
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
            }
            catch (Exception exception)
            {
                // An exception ends Exchange polling in the same way as the file-level catch does.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                Session.Instance.ExchangeLevelRestoreExtracting = false;
                return new ExchangeLevelRestoreHeartbeatResult
                {
                    ExchangeExtractionProgress = null,
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_020", AgentServiceReturnResult.ExceptionOccurred, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty)
                };
            }
        }
        #endregion

        // Methods
        #region Methods

        /// <summary>
        /// The get activity stream.
        /// </summary>
        /// <param name="agentService">
        /// The agent service.
        /// </param>
        /// <returns>
        /// The <see cref="ActivityStreamResult"/>.
        /// </returns>
        private ActivityStreamResult GetActivityStream(IAgentService agentService)
        {
            // Declared for the catch path only; the try body assigns it from GetProgress.
            AgentServiceReturn agentServiceReturn;

            try
            {
                var jobs = new List<JobBrief>();
                List<ProgressContainer> progress;
                // This uses the client passed in by the caller rather than opening its own proxy
                // connection.
                agentServiceReturn = agentService.GetProgress(Session.Instance.SessionToken, out progress);
                if (agentServiceReturn.ReturnResult == AgentServiceReturnResult.OK)
                {
                    // Only controllers whose status is not Idle become jobs.
                    jobs.AddRange(
                        progress.Where(progress1 => progress1.Status != OperationControllerStatus.Idle)
                            .Select(progress2 => JobMapper.MapProgress(progress2)));
                }

                // On the non-exception paths Jobs is never null. It is an empty list when
                // GetProgress did not return OK.
                var activityStreamResult = new ActivityStreamResult
                                               {
                                                   Jobs = jobs,
                                                   SimpleResponse =
                                                       ResponseMapper.MapSuccess(string.Empty)
                                               };
                // A non-OK return still yields the same object with an empty Jobs list, but with a
                // failure response, and the agent's ReturnMessage is logged.
                if (agentServiceReturn.ReturnResult != AgentServiceReturnResult.OK)
                {
                    activityStreamResult.SimpleResponse =
                        ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_021",
                            agentServiceReturn.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error,
                            string.Empty);
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, agentServiceReturn.ReturnMessage);
                    return activityStreamResult;
                }

                return activityStreamResult;
            }
            catch (Exception exception)
            {
                // On an exception Jobs is null, unlike the non-OK path, which returns an empty
                // list.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return new ActivityStreamResult
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_022", AgentServiceReturnResult.ExceptionOccurred, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty),
                    Jobs = null
                };
            }
        }

        /// <summary>
        /// The get msp portal link status result.
        /// </summary>
        /// <returns>
        /// The <see cref="MspPortalLinkStatusResult"/>.
        /// </returns>
        private MspPortalLinkStatusResult GetMspPortalLinkStatusResult()
        {
            try
            {
                AgentServiceReturn mspStatusResult = null;
                MspStatus mspStatus = null;
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService agentServiceClient)
                {
                    mspStatusResult = agentServiceClient.GetMspStatus(Session.Instance.SessionToken, out mspStatus);
                });
                // Only an OK return maps the agent's MSP status. Any other return code uses code
                // 410 with ExceptionOccurred, the same code as the exception path, so callers
                // cannot tell the two apart.
                if (mspStatusResult.ReturnResult == AgentServiceReturnResult.OK)
                {
                    var mspStatusBrief = MspMapper.Map(mspStatus);
                    return new MspPortalLinkStatusResult
                               {
                                   Status = mspStatusBrief,
                                   SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                               };
                }

                return new MspPortalLinkStatusResult
                {
                    Status = null,
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_410", AgentServiceReturnResult.ExceptionOccurred, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty)
                };

            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return new MspPortalLinkStatusResult
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_410", AgentServiceReturnResult.ExceptionOccurred, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty),
                    Status = null
                };
            }
        }

        /// <summary>
        /// Makes two separate proxy connections: first a Connect probe, then OpenConnection to
        /// obtain a session. On success it stores the session in Session and rewrites the saved
        /// connection file. An existing session is ended first through ChangeConnection.
        /// </summary>
        public SimpleResponse AttemptConnect(ConnectionBrief connection)
        {
            try
            {
                // End active session (if exists)
                if (!string.IsNullOrEmpty(Session.Instance.SessionToken))
                {
                    // Tokens are logged only through MaskSessionToken. The traces before and after
                    // ChangeConnection show whether a token was still present afterwards.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("An active session token has been found. Closing connection for session token: {0}", MaskSessionToken(Session.Instance.SessionToken)));
                    // End any outstanding tasks
                    ChangeConnection();

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Session token new value: {0}", MaskSessionToken(Session.Instance.SessionToken)));
                }

                // Attempt server open connection
                AgentServiceReturn result = null;
                if (connection.UseIntegratedWindowsSecurity)
                {
                    // Integrated windows authentication - grab current user account credentials
                    var currentWindowsIdentity = WindowsIdentity.GetCurrent();
                    if (currentWindowsIdentity != null)
                    {
                        connection.Domain = currentWindowsIdentity.Name.Split('\\')[0];
                        connection.Username = currentWindowsIdentity.Name.Split('\\')[1];
                    }
                }

                


                // The first call only checks that Connect succeeds with the mapped connection
                // details. No session data comes back from it.
                this.proxy.OpenConnection(
                    AgentConnectionMapper.Map(connection),
                    delegate(IAgentService agentServiceClient)
                    {
                        result = agentServiceClient.Connect();
                    });





                // Only an OK probe leads on to opening a session. Otherwise control falls through
                // to clear the token and return code 024.
                if (result.ReturnResult == AgentServiceReturnResult.OK)
                {
                    // Successful connection - open a session
                    var agentServiceSessionData = new AgentServiceSessionData();
                    // These are initialised because the callback's out values are read after it
                    // returns, and C# requires captured locals to be definitely assigned before
                    // they are read.
                    var otherIpConnected = string.Empty;
                    var protocolVersionRequired = string.Empty;
                    var currentAgentProductVersion = string.Empty;
                    this.proxy.OpenConnection(
                        AgentConnectionMapper.Map(connection),
                        delegate(IAgentService agentServiceClient)
                        {
                            // Sends the credentials, the console's current version and the
                            // auto-upgrade choice. It gets back the session data, any other
                            // connected address and any required protocol version.
                            result = agentServiceClient.OpenConnection(
                                connection.Username,
                                connection.Password,
                                FullProduct.CurrentVersion,
                                connection.AutomaticallyUpgradeProtectedAgents,
                                out agentServiceSessionData,
                                out otherIpConnected,
                                out protocolVersionRequired,
                                out currentAgentProductVersion);
                        });

                    // From here the session is live. The Session values set below are what every
                    // later proxy call in this class relies on.
                    if (result.ReturnResult == AgentServiceReturnResult.OK)
                    {
                        // Set local connection properties
                        connection.ProductVersion = Session.Instance.ProductVersion;
                        // The token is copied onto the connection so a persisted copy of this
                        // connection carries it.
                        connection.SessionToken = agentServiceSessionData.SessionToken;

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Session token old value: {0}", MaskSessionToken(Session.Instance.SessionToken)));
                        // The token, the connection and the mapped agent connection details are
                        // all replaced together, so later calls use the new agent and session.
                        Session.Instance.SessionToken = agentServiceSessionData.SessionToken;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Session token new value: {0}", MaskSessionToken(Session.Instance.SessionToken)));
                        Session.Instance.Connection = connection;
                        Session.Instance.AgentServiceConnectionDetails =
                            AgentConnectionMapper.Map(connection);

                        // Persistence has its own try: a failure here is only logged, and the
                        // connection is still reported as successful.
                        try
                        {
                            // The existing saved file is read first. If reading fails or yields
                            // null, the inner catch logs it and nothing is written.
                            var onDiskConnectionDetails =
                                this.providerFactory.FileProtector
                                    .UnprotectAndDeserialize<ConnectionBrief>(
                                        this.providerFactory.ProfileFolderProvider
                                            .ConsoleConnectionDetailsStoragePath);
                            onDiskConnectionDetails.ProductVersion = Session.Instance.ProductVersion;
                            onDiskConnectionDetails.SessionToken =
                                agentServiceSessionData.SessionToken;
                            // If either RememberSettings or LoginAutomatically is set, the whole
                            // current connection is saved. Otherwise the saved file is rewritten
                            // with only its version and token updated.
                            var remberConnectionDetails = connection.RememberSettings
                                                              ||
                                                              connection
                                                                  .LoginAutomatically
                                                              ? connection
                                                              : onDiskConnectionDetails;
                            this.providerFactory.FileProtector
                                .SerializeAndProtect<ConnectionBrief>(
                                    remberConnectionDetails,
                                    this.providerFactory.ProfileFolderProvider
                                        .ConsoleConnectionDetailsStoragePath);
                        }
                        catch (Exception exception)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Error whilst saving remembered connection to disk. ERROR: {0}", exception));
                        }

                        return ResponseMapper.MapSuccess(string.Empty);
                    }

                    // The probe succeeded but opening the session did not. Code 023 carries the
                    // agent's actual return, and Session is left unchanged on this path.
                    var simpleResponse = ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_023",
                            result.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error,
                            string.Empty,
                            this.logProvider,
                            MethodBase.GetCurrentMethod().Name,
                            result);
                    
                    if (!string.IsNullOrEmpty(otherIpConnected))
                    {
                        simpleResponse.ErrorMessage += string.Format(
                            " ({0})",
                            (otherIpConnected.ToLower().Trim() == "localhost" ||
                                otherIpConnected.ToLower().Trim() == "127.0.0.1")
                                ? UiStrings.str_Console_connected_locally
                                : otherIpConnected);
                    }

                    // The required protocol version is appended only for
                    // UnsupportedConsoleProtocolVersion, and only when the agent supplied a value.
                    if (result.ReturnResult == AgentServiceReturnResult.UnsupportedConsoleProtocolVersion
                        && !string.IsNullOrEmpty(protocolVersionRequired))
                    {
                        simpleResponse.ErrorMessage += string.Format(
                            " ({0})",
                            protocolVersionRequired);
                    }

                    // The combined message is logged, including any appended address and version.
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, simpleResponse.ErrorMessage);

                    return simpleResponse;
                }

                // Reached only when the Connect probe fails. The token is set to null and its old
                // and new states are logged in masked form.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Session token old value: {0}", MaskSessionToken(Session.Instance.SessionToken)));
                Session.Instance.SessionToken = null;
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Session token new value: {0}", MaskSessionToken(Session.Instance.SessionToken)));

                return ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_024",
                            result.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error,
                            string.Empty,
                            this.logProvider,
                            MethodBase.GetCurrentMethod().Name,
                            result);
            }
            catch (System.ServiceModel.Security.MessageSecurityException exception)
            {
                // Message-security failures get their own code, 303. This more specific catch must
                // come before the general Exception catch.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                                    "ALTERR_USERINTERFACESERVICE_303",
                                    AgentServiceReturnResult.ExceptionOccurred,
                                    ErrorDisplayType.PageAlert,
                                    ErrorMessageSeverity.Error,
                                    string.Empty);
            }
            catch (System.Security.Authentication.AuthenticationException exception)
            {
                // Authentication failures get their own code, 304.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                                    "ALTERR_USERINTERFACESERVICE_304",
                                    AgentServiceReturnResult.ExceptionOccurred,
                                    ErrorDisplayType.PageAlert,
                                    ErrorMessageSeverity.Error,
                                    string.Empty);
            }

            catch (Exception exception)
            {
                // Any other exception, including a malformed integrated-security name, is reported
                // as code 025.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                                    "ALTERR_USERINTERFACESERVICE_025",
                                    AgentServiceReturnResult.ExceptionOccurred,
                                    ErrorDisplayType.PageAlert,
                                    ErrorMessageSeverity.Error,
                                    string.Empty);
            }
        }

        /// <summary>
        /// Returns the saved connection file as JSON, not the in-memory connection. A null
        /// Session.Instance.Connection throws, and the catch reports that as code 026.
        /// </summary>
        public SimpleResponse GetConnection()
        {
            try
            {
                // Clearing the credentials changes only the in-memory Session connection; the
                // object returned below is read separately from disk.
                if (Session.Instance.Connection.UseIntegratedWindowsSecurity)
                {
                    Session.Instance.Connection.Domain = string.Empty;
                    Session.Instance.Connection.Username = string.Empty;
                    Session.Instance.Connection.Password = string.Empty;
                }
                var getResult = this.providerFactory.FileProtector
                            .UnprotectAndDeserialize<ConnectionBrief>(
                                this.providerFactory.ProfileFolderProvider
                                    .ConsoleConnectionDetailsStoragePath);

                // The JSON of the saved connection is returned as the success message.
                return ResponseMapper.MapSuccess(new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Serialize(getResult));
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                                    "ALTERR_USERINTERFACESERVICE_026",
                                    AgentServiceReturnResult.ExceptionOccurred,
                                    ErrorDisplayType.PageAlert,
                                    ErrorMessageSeverity.Error,
                                    string.Empty);
            }
        }

        /// <summary>
        /// Sets both RememberSettings and LoginAutomatically in the saved file to toggle, so
        /// passing true turns them on.
        /// </summary>
        public SimpleResponse ForgetConnection(bool toggle)
        {
            try
            {
                var getResult = this.providerFactory.FileProtector
                            .UnprotectAndDeserialize<ConnectionBrief>(
                                this.providerFactory.ProfileFolderProvider
                                    .ConsoleConnectionDetailsStoragePath);
                getResult.RememberSettings = toggle;
                getResult.LoginAutomatically = toggle;
                this.providerFactory.FileProtector.SerializeAndProtect<ConnectionBrief>(
                                                       getResult,
                                                       this.providerFactory.ProfileFolderProvider
                                                           .ConsoleConnectionDetailsStoragePath);
            }
            catch (Exception exception)
            {
                // A read or write failure is only logged; the method still reports success.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
            }

            // Always returns success with "True", whether or not the file was updated.
            return ResponseMapper.MapSuccess(true.ToString());
        }

        /// <summary>
        /// Describes a session token for logging without revealing it.
        /// </summary>
        private static string MaskSessionToken(string sessionToken)
        {
            // Every session-token trace in AttemptConnect goes through here, so the logs show only
            // whether a token was present.
            return string.IsNullOrEmpty(sessionToken) ? "(none)" : "(hidden)";
        }
        #endregion
    }
    #endregion
}
