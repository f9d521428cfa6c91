/*
 * Builds the SimpleResponse objects that the UI service hands back, with one path for failures and
 * one for successes. MapFail can first trace the agent's return message. It then looks up a
 * localized message for the error code and picks a header, display type and severity from the
 * agent result code. Resource lookups that come back empty fall back to the key text itself, so a
 * missing translation still yields readable text. MapSuccess only wraps the data and marks it
 * successful.
 */
using System;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    using Helpers;
    using Resources.Strings;

    public static class ResponseMapper
    {
        /// <summary>
        /// Thanks to the defaults, a call with only errorCode gives a GenericServiceFailure, shown
        /// as a page alert with Error severity and empty Data. The result object is used only for
        /// logging and never reaches the response.
        /// </summary>
        public static SimpleResponse MapFail(string errorCode, 
            AgentServiceReturnResult agentServiceReturnResult = AgentServiceReturnResult.GenericServiceFailure,
            ErrorDisplayType errorDisplayType = ErrorDisplayType.PageAlert,
            ErrorMessageSeverity errorMessageSeverity = ErrorMessageSeverity.Error,
            string data = "",
            ILogProvider logProvider = null,
            string typeName = null,
            AgentServiceReturn result = null)
        {
            // Tracing needs both a logProvider and a non-null ReturnMessage; typeName is passed as
            // the trace source and may be null.
            if (logProvider != null && result?.ReturnMessage != null)
                logProvider.Trace(typeName, result.ReturnMessage);

            // When the UiExceptions resource for errorCode is null or empty, ErrorMessage falls
            // back to the code itself. For example, a code "X" with no resource text gives
            // ErrorMessage "X".
            string returnErrorMessage = Utilities.GetResource(typeof(UiExceptions), errorCode);
            string errorHeader = "";
            // A failure response never carries an action, so HasAction is false and Action is null
            // regardless of the inputs.
            var simpleResponse = new SimpleResponse()
            {
                Success = false,
                Data = data,
                ReturnResultCode = (int)agentServiceReturnResult,
                ErrorCode = errorCode,
                ErrorMessage = string.IsNullOrEmpty(returnErrorMessage) ? errorCode : returnErrorMessage,
                HasAction = false,
                Action = null
            };
            // Only GenericServiceFailure and ExpiredBeta honour the caller's errorDisplayType and
            // errorMessageSeverity. Every other listed case forces Warning severity and ignores
            // both arguments. Most of them use Toast, NetworkError uses PageAlert and
            // UserNotAllowed uses NoPopup.
            switch (agentServiceReturnResult)
            {
                case AgentServiceReturnResult.GenericServiceFailure:
                    // Each case calls GetResource twice with the same key. If the text is empty,
                    // the key name itself becomes the header, so these branches never leave
                    // errorHeader blank.
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_ERROR_HEADER")) ? "ALTERR_USERINTERFACESERVICE_ERROR_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_ERROR_HEADER");
                    simpleResponse.ErrorDisplayType = (int)errorDisplayType;
                    simpleResponse.ErrorMessageSeverity = (int)errorMessageSeverity;
                    break;
                case AgentServiceReturnResult.FailedAuthentication:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER")) ? "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER");
                    simpleResponse.ErrorDisplayType = (int)ErrorDisplayType.Toast;
                    simpleResponse.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;
                    break;
                case AgentServiceReturnResult.IncompatibleVersion:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER")) ? "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER");
                    simpleResponse.ErrorDisplayType = (int)ErrorDisplayType.Toast;
                    simpleResponse.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;
                    break;
                case AgentServiceReturnResult.InvalidSessionToken:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER")) ? "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER");
                    simpleResponse.ErrorDisplayType = (int)ErrorDisplayType.Toast;
                    simpleResponse.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;
                    break;
                case AgentServiceReturnResult.NetworkError:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER")) ? "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER");
                    simpleResponse.ErrorDisplayType = (int) ErrorDisplayType.PageAlert;
                    simpleResponse.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;
                    break;
                case AgentServiceReturnResult.NotInitialized:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER");
                    simpleResponse.ErrorDisplayType = (int)ErrorDisplayType.Toast;
                    simpleResponse.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;
                    break;
                case AgentServiceReturnResult.UserNotAllowed:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER");
                    simpleResponse.ErrorDisplayType = (int)ErrorDisplayType.NoPopup;
                    simpleResponse.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;
                    break;
                case AgentServiceReturnResult.AnotherConsoleIsRegistered:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER");
                    simpleResponse.ErrorDisplayType = (int)ErrorDisplayType.Toast;
                    simpleResponse.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;
                    break;
                case AgentServiceReturnResult.ExpiredBeta:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER")) ? "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER");
                    simpleResponse.ErrorDisplayType = (int)errorDisplayType;
                    simpleResponse.ErrorMessageSeverity = (int)errorMessageSeverity;
                    break;
                // Any result code not listed above leaves errorHeader empty. ErrorDisplayType and
                // ErrorMessageSeverity are then not assigned here, so they keep whatever
                // SimpleResponse starts with.
                default:
                    break;
            }
            // Trim also catches a header made only of whitespace. In practice this fallback to the
            // generic header property matters mostly for the default branch, since the listed
            // cases already substitute their key.
            simpleResponse.ErrorHeader = string.IsNullOrEmpty(errorHeader.Trim()) ? UiExceptions.ALTERR_USERINTERFACESERVICE_ERROR_HEADER : errorHeader;
            return simpleResponse;
        }

        /// <summary>
        /// Only Success and Data are set here, so ReturnResultCode and all the error fields keep
        /// SimpleResponse's initial values. A null data argument is stored as it is.
        /// </summary>
        public static SimpleResponse MapSuccess(string data)
        {
            return new SimpleResponse()
            {
                Success = true,
                Data = data
            };
        }
    }
}
