/*
 * Provides the UI's error report upload, abort and progress tracking, plus a set of Msp account
 * calls and a welcome-message lookup, each returned as a SimpleResponse. Upload state lives in
 * shared flags on Session.Instance. UploadErrorReport clears the ready and success flags, the
 * progress and completion handlers fill in the progress text and outcome, and
 * AbortErrorReportUpload resets all of them along with the local report fields. Each Msp method
 * and RetrieveRegisterWelcomeMessage opens a proxy connection using the session's connection
 * details and token, and captures the agent's AgentServiceReturn inside the callback. It then maps
 * a successful result to a serialized payload and any other result to a coded PageAlert failure.
 * Exceptions are logged and returned as fail responses, so callers never see them thrown.
 */
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Agent;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Updater;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace Lannoto.UI.Service
{
	public partial class UserInterfaceService : IUserInterfaceService
	{
		public SimpleResponse UploadErrorReport(string pathToErrorReport)
		{
            try
            {
                // Both flags are cleared before the upload starts, so anything reading them
                // afterwards cannot mistake the previous upload's outcome for this one.
                Session.Instance.ErrorReportUploadReady = false;
                Session.Instance.ErrorReportUploadSuccess = false;

                // The provider's return value is used directly as a bool. True becomes a success
                // whose payload is serialized true, and false becomes the same 353 failure that
                // the exception path returns.
                var result = errorReportProvider.UploadErrorReportAsync(Session.Instance.ErrorReportUserDetails, pathToErrorReport);
                return result ? Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize(true)) : Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_353", AgentServiceReturnResult.AgentService_Internal_Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_353"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_353", AgentServiceReturnResult.AgentService_Internal_Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_353"));
            }
		}

		private void ErrorReportUploadProgress(object sender, UploadProgressEventArgs e)
        {
            try
            {
                // The message holds both byte counts in readable form plus the percentage, laid
                // out by the localized format string.
                var message = string.Format(
                UiStrings.str_Error_Report_Upload_In_Progress,
                (e.BytesUploaded).FormatBytesReadable(),
                (e.TotalBytes).FormatBytesReadable(),
                e.ProgressPercentage);

                Session.Instance.ErrorReportUploadInProgress = true;
                // The key carries the raw percentage and the value carries the display text. For
                // example, ProgressPercentage 40 is stored as key 40 together with its formatted
                // message.
                Session.Instance.ErrorReportUploadProgress = new KeyValuePair<int, string>(e.ProgressPercentage, message);
            }
            catch (Exception ex)
            {
                // The exception is only logged, so a failure while formatting or storing progress
                // does not propagate out of the handler.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to upload error report.", ex);
            }
        }

        #region Abort ErrorReport Upload/Gneration
		/// <summary>
		/// Every path returns success, including the one where clearing state or aborting the
		/// provider throws, because the catch only logs.
		/// </summary>
		public SimpleResponse AbortErrorReportUpload()
        {
            try
            {
                Session.Instance.ErrorReportUploadInProgress = false;
                // Progress is reset to zero with empty text rather than left at the last reported
                // value.
                Session.Instance.ErrorReportUploadProgress = new KeyValuePair<int, string>(0, string.Empty);
                Session.Instance.ErrorReportUploadReady = false;
                Session.Instance.ErrorReportUploadSuccess = false;

                // The local report path and its flags are cleared too, so an abort discards local
                // report state as well as upload state.
                Session.Instance.LocalErrorReportPath = null;
                Session.Instance.LocalErrorReportReady = false;
                Session.Instance.LocalErrorReportResult = false;

                // The provider is told to abort only after the session flags are reset. If this
                // call throws, the session already shows no upload in progress.
                errorReportProvider.AbortErrorReportUpload();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to abort error report upload.", ex);
            }

            return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize(true));
        }
        /// <summary>
        /// Returns success straight away when no generation is running, so repeated abort requests
        /// need no connection to the agent.
        /// </summary>
        public SimpleResponse AbortErrorReportGeneration()
        {
            // if it's already stopped
            if (!Session.Instance.ErrorReportGenerationInProgress)
            {
                return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize(true));
            }
            
            // The agent-side abort runs first. If the proxy call throws, SetAborted on the local
            // manager is skipped and the exception is only logged.
            try
            {
                // open a service proxy
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // abort it
                    serviceProxy.AbortErrorReport(Session.Instance.SessionToken);
                });

                // abort local error report generation
                providerFactory.ErrorReportUiManager.SetAborted(true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to abort error report generation.", ex);
            }

            // The in-progress flag is cleared on every path past the early return, including after
            // a failed abort, so the UI stops treating generation as running.
            Session.Instance.ErrorReportGenerationInProgress = false;
            return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize(true));
        }
		#endregion

        /// <summary>
        /// Sets the ready flag that UploadErrorReport cleared and copies the outcome into the
        /// success flag, ending the in-progress state that the progress handler turned on.
        /// </summary>
        private void ErrorReportUploadCompleted(object sender, UploadCompletedEventArgs e)
		{
            try
            {
                Session.Instance.ErrorReportUploadInProgress = false;
                Session.Instance.ErrorReportUploadReady = true;
                Session.Instance.ErrorReportUploadSuccess = e.Outcome;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to upload error report.", ex);
            }
		}

		public SimpleResponse MspTestConnection(MspCredentialBrief mspCredentials)
		{
			try
			{
				// Both values are assigned inside the OpenConnection callback and read only after
				// it returns. mspStatus arrives through the service's out parameter.
				AgentServiceReturn mspTestConnectionResult = null;
				MspTestConnectionStatus mspStatus = null;

				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					mspTestConnectionResult = serviceProxy.MspTestConnection(Session.Instance.SessionToken, mspCredentials.EntityId, mspCredentials.PortalKeyOrUsername, mspCredentials.Password, out mspStatus);
				});

                // Only a completed-successfully result maps the returned status through MspMapper.
                // Every other ReturnResult is reported as failure 411.
                if (mspTestConnectionResult.ReturnResult == AgentServiceReturnResult.AgentService_Completed_Successfully)
                {
                    var mappedStatus = MspMapper.MapTestConnection(mspStatus);
                    return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize(mappedStatus));
                }
                // On failure, the agent's own ReturnResult, the log provider, the method name and
                // the full return object are passed to MapFail, while the exception path passes
                // only the Internal_Error result.
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_411", mspTestConnectionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, mspTestConnectionResult);

			}
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_411", AgentServiceReturnResult.AgentService_Internal_Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
		}

		public SimpleResponse MspConnect(MspCredentialBrief mspCredentials, bool allowManagement)
		{
            try
            {
                AgentServiceReturn mspConnectResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // allowManagement is forwarded unchanged alongside the entity id, portal key
                    // or username, and password from the credential brief.
                    mspConnectResult = serviceProxy.MspConnect(Session.Instance.SessionToken, mspCredentials.EntityId, mspCredentials.PortalKeyOrUsername, mspCredentials.Password, allowManagement);
                });
                if (mspConnectResult.ReturnResult == AgentServiceReturnResult.AgentService_Completed_Successfully)
                {
                    return Mappers.ResponseMapper.MapSuccess(string.Empty);
                }

                // The failure code defaults to 412 and is replaced only when a specific API client
                // error appears among the returned message items.
                var code = "ALTERR_USERINTERFACESERVICE_412";
                // Matching ignores case. For example, an item with ErrorCode
                // "alterr_mspapiclientprovider_003" switches the code to 419, while any other item
                // leaves it at 412.
                if (mspConnectResult.ReturnMessage.Items.Any(x => x.ErrorCode.Equals("ALTERR_MSPAPICLIENTPROVIDER_003", StringComparison.OrdinalIgnoreCase)))
                {
                    code = "ALTERR_USERINTERFACESERVICE_419";
                }

                return Mappers.ResponseMapper.MapFail(code, mspConnectResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, mspConnectResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_412", AgentServiceReturnResult.AgentService_Internal_Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
		}

		public SimpleResponse MspSetGlobals(int currentConnectionStatus)
        {
            try
            {
                AgentServiceReturn mspGlobalResult = null;
                bool success = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The agent receives the status value exactly as the UI passed it, and reports
                    // through the out flag whether the globals were applied.
                    mspGlobalResult = serviceProxy.MspSetGlobals(Session.Instance.SessionToken, currentConnectionStatus, out success);
                });

                // Both conditions must hold, so a call that completes successfully but returns
                // success false still fails with 413.
                if (mspGlobalResult.ReturnResult == AgentServiceReturnResult.AgentService_Completed_Successfully && success)
                {
                    return Mappers.ResponseMapper.MapSuccess(string.Empty);
                }
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_413", mspGlobalResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, mspGlobalResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Thrown exceptions use 414, which keeps them apart from failures the agent
                // reports, which use 413. The method pairs below follow the same split: 415 and
                // 416, 417 and 418, 420 and 421.
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_414", AgentServiceReturnResult.AgentService_Internal_Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

		public SimpleResponse MspGetCurrentGlobals()
        {
            try
            {
                AgentServiceReturn mspGlobalResult = null;
                AgentGlobal @global = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    mspGlobalResult = serviceProxy.MspGetGlobals(Session.Instance.SessionToken, out @global);
                });

                if (mspGlobalResult.ReturnResult == AgentServiceReturnResult.AgentService_Completed_Successfully)
                {
                    // A missing global serializes as null instead of throwing, so a successful
                    // call with no stored value still returns a success payload.
                    var responseValue = @global == null ? null : @global.Value;
                    return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize(responseValue));
                }
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_415", mspGlobalResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, mspGlobalResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_416", AgentServiceReturnResult.AgentService_Internal_Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

		public SimpleResponse MspUnregister()
        {
            try
            {
                AgentServiceReturn mspUnregisterResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    mspUnregisterResult = serviceProxy.MspUnregister(Session.Instance.SessionToken);
                });

                if (mspUnregisterResult.ReturnResult == AgentServiceReturnResult.AgentService_Completed_Successfully)
                {
                    return Mappers.ResponseMapper.MapSuccess(string.Empty);
                }
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_417", mspUnregisterResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, mspUnregisterResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_418", AgentServiceReturnResult.AgentService_Internal_Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

		public SimpleResponse RetrieveRegisterWelcomeMessage()
        {
            try
            {
                AgentServiceReturn mspWelcomeMessageResult = null;
                bool isBeta = false;
                string message = string.Empty;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    mspWelcomeMessageResult = serviceProxy.MspCheckForWelcomeMessage(Session.Instance.SessionToken, out isBeta, out message);
                });

                if (mspWelcomeMessageResult.ReturnResult == AgentServiceReturnResult.AgentService_Completed_Successfully)
                {
                    // The beta flag and message text from the agent's out parameters are wrapped
                    // in one CmcWelcomeMessageBrief and serialized as the payload.
                    return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize(new CmcWelcomeMessageBrief {IsBeta = isBeta, Message = message}));
                }
                // Like the other Msp failures, this passes the agent's own ReturnResult and full
                // return object to MapFail, along with an empty message string.
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_420", mspWelcomeMessageResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, mspWelcomeMessageResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_421", AgentServiceReturnResult.AgentService_Internal_Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }
	}
}
