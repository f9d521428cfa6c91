/*
 * Base Web API controller that shapes every reply into a SimpleResponse and manages the JWT
 * session cookie. Failures go through MapBaseFail, which looks up a localized message and header
 * from the UiExceptions resources and picks a display type and severity for the returned result.
 * MapFail and the MapSuccess overloads wrap those objects in HTTP 200 replies, so clients must
 * read Success rather than the status code. When a token is supplied, GenerateResponse writes it
 * as a JWT cookie, ExpireSession clears it, and GetJWT reads it back. GetIp and GetClientIp pull
 * the caller's address from the OWIN context or the WCF remote-endpoint property.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{
    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Dto;
    using Lannoto.Resources.Strings;
    using Lannoto.Services.Agent.Worker.Helpers;
    using Microsoft.Owin;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.ServiceModel.Channels;
    using System.Text;
    using System.Web.Http;

    /// <summary>
    /// Derived controllers use these helpers instead of building HttpResponseMessage objects
    /// themselves, so the JSON shape and the cookie attributes stay the same across endpoints.
    /// </summary>
    public class BaseController : ApiController
    {
        /// <summary>
        /// Builds the raw response by hand rather than through Ok(), because Set-Cookie has to be
        /// added to the message headers. A null content leaves the body empty. A null cookie list
        /// adds no cookies. A null or empty jwt adds no JWT cookie.
        /// </summary>
        internal IHttpActionResult GenerateResponse(HttpStatusCode responseCode, object content, List<CookieHeaderValue> cookies, bool persistent, string jwt = null)
        {
            var response = new HttpResponseMessage(responseCode);
            if (content != null)
            {
                // Serializes with Json.NET's default settings, so property names match the DTO
                // members.
                response.Content = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
            }

            if (cookies != null)
            {
                response.Headers.AddCookies(cookies);
            }

            if (!string.IsNullOrEmpty(jwt))
            {
                // The cookie domain is the host of the current request, and the path is the root,
                // so the cookie covers every route on that host. When persistent is true, an
                // expires attribute five days ahead is appended in "R" (RFC 1123) format.
                // Otherwise no expiry is written, and the cookie lasts for the browser session.
                response.Headers.Add("Set-Cookie",
                $@"JWT={jwt}; domain={Request.RequestUri.Host}; path=/; SameSite=None; Secure=true{(persistent ? $"; expires={DateTime.Now.AddDays(5):R};" : "")}");
            }

            return ResponseMessage(response);
        }


        /// <summary>
        /// Expires the session.
        /// </summary>
        public IHttpActionResult ExpireSession()
        {
            // Clears the session by overwriting the JWT cookie with an empty value and an expiry
            // five days in the past. The domain and path match those written in GenerateResponse,
            // because a cookie with different attributes would not replace the existing one.
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Headers.Add("Set-Cookie",
            $@"JWT=; domain={Request.RequestUri.Host}; path=/; SameSite=None; Secure=true; expires={DateTime.Now.AddDays(-5):R};");
            return ResponseMessage(response);
        }

        /// <summary>
        /// Maps the base fail.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="agentServiceReturnResult">The agent service return result.</param>
        /// <param name="errorDisplayType">Type of the error display.</param>
        /// <param name="errorMessageSeverity">The error message severity.</param>
        /// <returns>
        /// The simple fail response.
        /// </returns>
        public SimpleResponse MapBaseFail(
            string errorCode,
            ServiceReturnResult agentServiceReturnResult = ServiceReturnResult.UserInterfaceServiceError,
            ErrorDisplayType errorDisplayType = ErrorDisplayType.PageAlert,
            ErrorMessageSeverity errorMessageSeverity = ErrorMessageSeverity.Error,
            string data = ""
        )
        {
            // The error code doubles as the resource key for the message text. If the lookup comes
            // back empty, the code itself becomes the ErrorMessage in the initializer below.
            var errorMessageKey = Utilities.GetResource(UiExceptions.ResourceManager, errorCode);

            // Only this code carries a placeholder. For example, with data "vm1, vm2", the text
            // "%vmnames%" in the message becomes "vm1, vm2". The same data is also returned in
            // Data.
            if (string.Equals(errorCode, "ALTERR_MIGRATION_001"))
            {
                errorMessageKey = errorMessageKey.Replace("%vmnames%", data);
            }

            var errorHeader = "";
            // ReturnResultCode is always the integer value of UserInterfaceServiceError, whatever
            // agentServiceReturnResult is passed. The argument only steers the header, display
            // type and severity chosen in the switch below. HasAction and Action are cleared for
            // every failure.
            var response = new SimpleResponse
            {
                Success = false,
                Data = data,
                ReturnResultCode = ((int)ServiceReturnResult.UserInterfaceServiceError),
                ErrorCode = errorCode,
                ErrorMessage = string.IsNullOrEmpty(errorMessageKey) ? errorCode : errorMessageKey,
                HasAction = false,
                Action = null
            };

            // Result values without a case here leave errorHeader empty, and they also leave
            // ErrorDisplayType and ErrorMessageSeverity unassigned by this method.
            switch (agentServiceReturnResult)
            {
                case ServiceReturnResult.UserInterfaceServiceError:

                    // Each case looks up its localized header and falls back to the resource key
                    // itself when the lookup comes back empty. Only this case and ExpiredBeta
                    // honour the caller's display type and severity.
                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                            UiExceptions.ResourceManager,
                            "ALTERR_USERINTERFACESERVICE_ERROR_HEADER")) ? "ALTERR_USERINTERFACESERVICE_ERROR_HEADER" : Utilities.GetResource(
                                                                                                                                UiExceptions.ResourceManager,
                                                                                                                                "ALTERR_USERINTERFACESERVICE_ERROR_HEADER");
                    response.ErrorDisplayType = (int)errorDisplayType;
                    response.ErrorMessageSeverity = (int)errorMessageSeverity;

                    break;
                // This case and the other ModalPopUp cases ignore the caller's errorDisplayType
                // and errorMessageSeverity and always force a modal warning.
                case ServiceReturnResult.AuthenticationFailed:

                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                            UiExceptions.ResourceManager,
                            "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER")) ? "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER" : Utilities.GetResource(
                                                                                                                                                        UiExceptions.ResourceManager,
                                                                                                                                                        "ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.ModalPopUp;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;

                    break;
                // Fixed at ModalPopUp and Warning, as for AuthenticationFailed.
                case ServiceReturnResult.IncompatibleVersion:
                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                            UiExceptions.ResourceManager,
                            "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER")) ? "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER" : Utilities.GetResource(
                                                                                                                                                        UiExceptions.ResourceManager,
                                                                                                                                                        "ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.ModalPopUp;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;

                    break;
                // Fixed at ModalPopUp and Warning, as for AuthenticationFailed.
                case ServiceReturnResult.InvalidSessionToken:
                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                        UiExceptions.ResourceManager,
                        "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER")) ? "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER" : Utilities.GetResource(
                                                                                                                                                        UiExceptions.ResourceManager,
                                                                                                                                                        "ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.ModalPopUp;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;

                    break;

                // This is the only case shown as a NotificationBar. Like the others apart from
                // UserInterfaceServiceError and ExpiredBeta, it still forces Warning severity.
                case ServiceReturnResult.NetworkError:
                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                            UiExceptions.ResourceManager,
                            "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER")) ? "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER" : Utilities.GetResource(
                                                                                                                                        UiExceptions.ResourceManager,
                                                                                                                                        "ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.NotificationBar;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;

                    break;
                // This case reads the NOT_INITIALIZED header key and is forced to ModalPopUp and
                // Warning.
                case ServiceReturnResult.AlreadyInitialized:
                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                            UiExceptions.ResourceManager,
                            "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER" : Utilities.GetResource(
                                                                                                                                        UiExceptions.ResourceManager,
                                                                                                                                        "ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.ModalPopUp;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;

                    break;

                // This is the only case shown as a Dialog, and its severity is fixed at Warning.
                case ServiceReturnResult.UserNotAllowed:
                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                            UiExceptions.ResourceManager,
                            "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER" : Utilities.GetResource(
                                                                                                                                        UiExceptions.ResourceManager,
                                                                                                                                        "ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.Dialog;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;

                    break;
                // Fixed at ModalPopUp and Warning, as for AuthenticationFailed.
                case ServiceReturnResult.AnotherConsoleIsRegistered:
                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                            UiExceptions.ResourceManager,
                            "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER")) ? "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER" : Utilities.GetResource(
                                                                                                                                                                        UiExceptions.ResourceManager,
                                                                                                                                                                        "ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER");
                    response.ErrorDisplayType = (int)ErrorDisplayType.ModalPopUp;
                    response.ErrorMessageSeverity = (int)ErrorMessageSeverity.Warning;

                    break;
                // Like UserInterfaceServiceError, this case passes the caller's display type and
                // severity through unchanged.
                case ServiceReturnResult.ExpiredBeta:
                    errorHeader = string.IsNullOrEmpty(
                        Utilities.GetResource(
                        UiExceptions.ResourceManager,
                        "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER")) ? "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER" : Utilities.GetResource(
                                                                                                                                    UiExceptions.ResourceManager,
                                                                                                                                    "ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER");
                    response.ErrorDisplayType = (int)errorDisplayType;
                    response.ErrorMessageSeverity = (int)errorMessageSeverity;

                    break;
            }

            // This fallback applies when no case matched, or when a header is only whitespace. The
            // header then comes from the strongly typed resource property rather than a key
            // string.
            response.ErrorHeader = string.IsNullOrEmpty(errorHeader.Trim()) ? UiExceptions.ALTERR_USERINTERFACESERVICE_ERROR_HEADER : errorHeader;
            return response;
        }

        /// <summary>
        /// Maps the fail.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="agentServiceReturnResult">The agent service return result.</param>
        /// <param name="errorDisplayType">Type of the error display.</param>
        /// <param name="errorMessageSeverity">The error message severity.</param>
        /// <returns>
        /// The simple fail response.
        /// </returns>
        public IHttpActionResult MapFail(
            string errorCode,
            ServiceReturnResult agentServiceReturnResult = ServiceReturnResult.UserInterfaceServiceError,
            ErrorDisplayType errorDisplayType = ErrorDisplayType.PageAlert,
            ErrorMessageSeverity errorMessageSeverity = ErrorMessageSeverity.Error,
            string data = ""
            )
        {
            // The failure travels inside a 200 OK. The HTTP status never signals the error, so
            // clients must check Success and ErrorCode.
            var response = MapBaseFail(errorCode, agentServiceReturnResult, errorDisplayType, errorMessageSeverity, data);

            return Ok(response);
        }

        /// <summary>
        /// Maps the success.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>The simple success response</returns>
        public IHttpActionResult MapSuccess(string data)
        {
            // Data is sent as given, including null. ErrorCode, ErrorMessage and the display
            // fields stay at their defaults.
            return Ok(new SimpleResponse
            {
                Success = true,
                Data = data
            });
        }


        /// <summary>
        /// Maps the success.
        /// </summary>
        /// <returns>
        /// The simple success response
        /// </returns>
        public SimpleResponse MapEmptySuccess()
        {
            // Returns the DTO itself rather than an IHttpActionResult, so callers can embed it or
            // wrap it themselves. Data is an empty string, not null.
            return new SimpleResponse
            {
                Success = true,
                Data = string.Empty
            };
        }
        /// <summary>
        /// Maps the success.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="jwt">The JWT.</param>
        /// <returns>The simple success response</returns>
        public IHttpActionResult MapSuccess(string data, string jwt, bool persistent)
        {
            // A whitespace-only token counts as absent here. GenerateResponse only checks for null
            // or empty, so this test is the one that keeps blank tokens out of the cookie.
            if (!string.IsNullOrWhiteSpace(jwt))
            {
                // The cookie list is null, so the JWT cookie is the only Set-Cookie header added.
                return GenerateResponse(HttpStatusCode.OK, new SimpleResponse { Success = true, Data = data }, null, persistent, jwt);
            }
            return Ok(new SimpleResponse
            {
                Success = true,
                Data = data
            });
        }

        /// <summary>
        /// Returns null when the request has no Cookie header or the header holds no JWT entry.
        /// </summary>
        public string GetJWT()
        {
            // GetCookies returns one CookieHeaderValue per Cookie header. Only the first is
            // searched, so a JWT sent in a later Cookie header is not found.
            var cookiesValues = Request.Headers.GetCookies();
            string jwt = cookiesValues.FirstOrDefault()?["JWT"]?.Value;
            return jwt;
        }

        /// <summary>
        /// Gets the ip.
        /// </summary>
        public string GetIp()
        {
            // Any exception from GetClientIp is traced at info level with an empty message, and
            // the caller receives null instead of an error.
            try
            {
                return GetClientIp(Request);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return null;
            }
        }

        /// <summary>
        /// Gets the client ip.
        /// </summary>
        /// <param name="request">The request.</param>
        public static string GetClientIp(HttpRequestMessage request)
        {
            // Returns null when no address source is found or any step throws. It returns an empty
            // string when the WCF property is present but has no address.
            try
            {
                // Under OWIN hosting the context is stored in the request properties under this
                // key, and its RemoteIpAddress is used as it stands. If the stored object is not
                // an OwinContext, the cast throws and the catch below returns null.
                if (request.Properties.ContainsKey("MS_OwinContext"))
                {
                    return ((OwinContext)request.Properties["MS_OwinContext"]).Request.RemoteIpAddress;
                }

                // Without OWIN, the address can come only from the WCF remote-endpoint property.
                // If that property is missing too, the address is unknown.
                if (!request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
                {
                    return null;
                }
                var prop = (RemoteEndpointMessageProperty)request.Properties[RemoteEndpointMessageProperty.Name];
                // A null Address becomes an empty string, so callers can tell "property present,
                // no address" apart from null for no source.
                return prop.Address ?? string.Empty;
            }
            catch
            {
                // This catch swallows every failure, including a null request, and reports it as
                // null rather than as an exception.
                return null;
            }
        }
    }
}
