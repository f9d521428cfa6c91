/*
 * Builds the SimpleResponse objects that the user interface service returns. MapFail turns an
 * error code and a service return result into a failed response with a localized message, header,
 * display type and severity. The two MapSuccess overloads wrap successful data. MapFail looks each
 * text up in the UiExceptions resources and falls back to the resource key itself when the lookup
 * comes back empty, so a missing translation still yields readable text. The second MapSuccess
 * also writes the session token into a Set-Cookie header of the current web operation's outgoing
 * response, so it needs a WCF web request in progress.
 */
using System;
using System.ServiceModel.Web;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ResponseMapper
    {
        /// <summary>
        /// logProvider, typeName and result are used only for tracing. errorDisplayType and
        /// errorMessageSeverity take effect only for the General and ExpiredBeta results, and every
        /// other listed result overrides them.
        /// </summary>
        public static SimpleResponse MapFail(string errorCode, ServiceReturnResult agentServiceReturnResult = ServiceReturnResult.General, ErrorDisplayType errorDisplayType = ErrorDisplayType.PageAlert, ErrorMessageSeverity errorMessageSeverity = ErrorMessageSeverity.Error, string data = "", ILogProvider logProvider = null, string typeName = null, ServiceReturn result = null)
        {
            // Tracing needs the logger, the result and its ReturnMessage; if any of them is null,
            // the failure is mapped without a trace.
            if (logProvider != null && result != null && result.ReturnMessage != null)
            {
                logProvider.Trace(typeName, result.ReturnMessage);
            }
            var errorMessage = Utilities.GetResource(typeof(UiExceptions), errorCode);
            // Starts empty, so a result value the switch does not handle leaves it blank and picks
            // up the generic header further down.
            var errorHeader = "";
            // ReturnResultCode is fixed at 1 for every failure. ErrorMessage falls back to the raw
            // code when no resource text exists, so an unmapped code "X" is shown as "X".
            var response = new SimpleResponse
            {
                Success = false,
                Data = data,
                ReturnResultCode = 1,

                ErrorCode = errorCode,
                ErrorMessage = string.IsNullOrEmpty(errorMessage) ? errorCode : errorMessage,

                HasAction = false,
                Action = null,
            };

            // Each case picks a header resource key, looks it up at most twice and keeps the key
            // itself as fallback, then sets how the client shows the error. Results not listed
            // leave ErrorDisplayType and ErrorMessageSeverity at the SimpleResponse defaults.
            switch (agentServiceReturnResult)
            {
                case ServiceReturnResult.General:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_ERROR_HEADER")) ? "ALTERR_USERINTERFACESERVICE_ERROR_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_ERROR_HEADER");
                    //defaults in case they aren't defined already
                    response.ErrorDisplayType = (int)errorDisplayType;
                    response.ErrorMessageSeverity = (int)errorMessageSeverity;
                    break;
                // Authentication, version, session, initialization and console-registration
                // failures are forced to a modal, fatal error whatever the caller passed.
                case ServiceReturnResult.AuthenticationFailed:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER")) ? "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.Modal;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.FatalError;
                    break;
                case ServiceReturnResult.Incompatible:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER")) ? "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.Modal;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.FatalError;
                    break;
                case ServiceReturnResult.InvalidSessionToken:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER")) ? "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.Modal;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.FatalError;
                    break;
                // Network errors use the General display type instead of a modal but are still
                // fatal.
                case ServiceReturnResult.NetworkError:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER")) ? "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.General;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.FatalError;
                    break;
                case ServiceReturnResult.NotInitialized:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.Modal;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.FatalError;
                    break;
                // User-not-allowed is the only case that sets display type None, and it is still
                // marked fatal.
                case ServiceReturnResult.UserNotAllowed:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.None;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.FatalError;
                    break;
                case ServiceReturnResult.UserAlreadyRegistered:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.Modal;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.FatalError;
                    break;
                // Like General, expired beta keeps the display type and severity the caller
                // supplied.
                case ServiceReturnResult.ExpiredBeta:
                    errorHeader = string.IsNullOrEmpty(Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER")) ? "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER" : Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER");
                    response.ErrorDisplayType = (int)errorDisplayType;
                    response.ErrorMessageSeverity = (int)errorMessageSeverity;
                    break;
            }

            // Trim makes a whitespace-only header count as missing. errorHeader is never null
            // here, because it starts as an empty string and every case assigns either the
            // resource text or the key.
            response.ErrorHeader = string.IsNullOrEmpty(errorHeader.Trim()) ? UiExceptions.ALTERR_USERINTERFACESERVICE_ERROR_HEADER : errorHeader;

            return response;
        }

        /// <summary>
        /// Only Success and Data are set; the error fields keep the SimpleResponse defaults.
        /// </summary>
        public static SimpleResponse MapSuccess(string data)
        {
            return new SimpleResponse
            {
                Success = true,
                Data = data
            };
        }

        /// <summary>
        /// Gives the same result as the single-argument overload, and a null, empty or whitespace
        /// token skips the cookie.
        /// </summary>
        public static SimpleResponse MapSuccess(string data, string jwt)
        {
            // The cookie is written through WebOperationContext.Current, which is only set inside
            // a WCF web operation, so a non-blank token outside one leads to a
            // NullReferenceException.
            if (!string.IsNullOrWhiteSpace(jwt))
            {
                // Durandal doesn't allow setting custom headers. 
                // We don't want to reset the entire page, so we use cookies to store the user's session token. 
                WebOperationContext.Current.OutgoingResponse.Headers[System.Net.HttpResponseHeader.SetCookie] = "JWT=" + jwt + "; domain=127.0.0.1; path=/; SameSite=None; Secure=true";
            }

            return new SimpleResponse
            {
                Success = true,
                Data = data
            };
        }
    }
}
