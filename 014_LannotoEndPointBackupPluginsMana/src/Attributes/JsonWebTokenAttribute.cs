using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Web.Http;
using System.Web.Http.Controllers;
using Lannoto.EndPointBackup.Common.Logging;
using Lannoto.EndPointBackup.Contracts.Data.Session;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Lannoto.EndPointBackup.JsonWebToken;
using Lannoto.EndPointBackup.Plugins.Manager.Helpers;
using Lannoto.EndPointBackup.Session;

namespace Lannoto.EndPointBackup.Plugins.Manager.Attributes
{
    /// <summary>
    /// Runs on every action marked [JsonWebToken]. It requires a JWT cookie and exactly one X-XSRF
    /// header equal to the token's XSRF value, an unexpired token and a stored session, and then
    /// fills in IPublicRequestData for the action.
    /// </summary>
    public class JsonWebTokenAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var logger = actionContext.ControllerContext.Configuration.DependencyResolver.GetService(typeof(ILogger)) as LannotoLogger;

            try
            {
                var cookies = actionContext.Request.Headers.GetCookies();
                if (!cookies.Any())
                {
                    logger?.Info("No Cookies present");
                    // This path calls the base handler directly, so no cookie-expiry headers are
                    // added.
                    this.HandleUnauthorizedRequest(actionContext);
                    return;
                }

                // Only the first cookie header is searched for JWT.
                var cookie = cookies.FirstOrDefault()?["JWT"]?.Value;
                if (string.IsNullOrWhiteSpace(cookie))
                {
                    logger?.Info("JWT Cookie not present");
                    this.HandleUnauthorized(actionContext);
                    return;
                }

                actionContext.Request.Headers.TryGetValues("X-XSRF", out var headerValues);
                var xsrfHeaders = headerValues?.ToList() ?? new System.Collections.Generic.List<string>();
                string xsrfToken = string.Empty;
                // Zero or several X-XSRF values are treated the same as a missing header.
                if (headerValues != null && xsrfHeaders.Count == 1)
                {
                    xsrfToken = xsrfHeaders.FirstOrDefault();
                }

                if (string.IsNullOrWhiteSpace(xsrfToken))
                {
                    logger?.Info("XSRF header not present. " + actionContext.Request.RequestUri.OriginalString);
                    this.HandleUnauthorized(actionContext);
                    return;
                }

                var jwtProvider = actionContext.ControllerContext.Configuration.DependencyResolver.GetService(typeof(ITokenProvider)) as TokenProvider;
                Tuple<ITokenHeader, ITokenPayload> decodeJsonWebToken;
                try
                {
                    // InvalidCredentialException means a bad token and answers 401; any other
                    // exception answers 500. Both expire the cookies.
                    decodeJsonWebToken = jwtProvider.DecodeJsonWebToken(cookie);
                }
                catch (InvalidCredentialException ice)
                {
                    logger?.Error("DecodeJsonWebToken:" + ice);
                    this.HandleUnauthorized(actionContext);
                    return;
                }
                catch (Exception e)
                {
                    logger?.Error("DecodeJsonWebToken ex:" + e);
                    HandleInternalServerError(actionContext);
                    return;
                }

                var jsonWebTokenPayload = decodeJsonWebToken.Item2;
                var sessionProvider = actionContext.ControllerContext.Configuration.DependencyResolver.GetService(typeof(ISessionProvider)) as SessionProvider;

                if (jsonWebTokenPayload.Expires <= DateTime.UtcNow)
                {
                    logger?.Info("JWT Expired");
                    // The session of an expired token is removed so it cannot be used later.
                    sessionProvider.Invalidate(jsonWebTokenPayload.Subject);

                    this.HandleUnauthorized(actionContext);
                    return;
                }

                // The header must match the value inside the signed token. A cookie alone, sent
                // automatically by the browser, is therefore not enough.
                if (!jsonWebTokenPayload.XsrfToken.Equals(xsrfToken, StringComparison.InvariantCultureIgnoreCase))
                {
                    logger?.Info("XSRF header mismatch. Possible attack.");
                    this.HandleUnauthorized(actionContext);
                    return;
                }

                UserSessionState userSession = sessionProvider.GetSession(jsonWebTokenPayload.Subject);

                // The token may still be valid after a sign-out or a restart clears the session
                // store; the cookies are then expired.
                if (userSession == null)
                {
                    logger?.Info("JWT present but no session clearing");
                    this.HandleUnauthorized(actionContext);
                    return;
                }

                var requestData = actionContext.RequestContext.Configuration.DependencyResolver.GetService(typeof(IPublicRequestData)) as PublicRequestData;
                if (requestData == null)
                {
                    logger?.Info("requestData null");
                }
                // Nothing returns after the null log, so a null requestData throws here and ends
                // in the outer catch as a 500.
                requestData.UserId = jsonWebTokenPayload.Subject;
                requestData.Domain = userSession.Domain;
                requestData.Username = userSession.Username;
                requestData.DisplayName = userSession.DisplayName;
                requestData.JsonWebTokenIdentifier = jsonWebTokenPayload.Identifier;
            }
            catch (Exception e)
            {
                logger?.Error("Authorization: " + e.ToString());
                HandleInternalServerError(actionContext);
            }
        }

        /// <summary>
        /// The base handler sets the 401 response first; the cookie headers can only be added after
        /// that.
        /// </summary>
        private void HandleUnauthorized(HttpActionContext actionContext)
        {
            this.HandleUnauthorizedRequest(actionContext);
            actionContext.Response.Headers.AddCookies(new[] { CookieHelper.ExpireCookie("JWT"), CookieHelper.ExpireCookie("XSRF-TOKEN") });
        }

        private void HandleInternalServerError(HttpActionContext actionContext)
        {
            actionContext.Response = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
            actionContext.Response.Headers.AddCookies(new[] { CookieHelper.ExpireCookie("JWT"), CookieHelper.ExpireCookie("XSRF-TOKEN") });
        }
    }
}
