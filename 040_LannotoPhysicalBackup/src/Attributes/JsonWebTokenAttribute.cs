/*
 * Checks a JWT cookie before a Web API action runs and fills the per-request user data that
 * controllers read later. OnAuthorization takes the first cookie header's "JWT" value and decodes
 * it with the resolved token provider. It then rejects expired tokens and tokens whose subject has
 * no session. On any rejection it sets actionContext.Response, which stops the action.
 * HandleUnauthorized and HandleInternalServerError also send back an already-expired JWT cookie so
 * the browser drops the token. If every check passes, Response stays null and the request goes on
 * to the action.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using Lannoto.PhysicalBackup.Contracts.Data.Session;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using Lannoto.PhysicalBackup.Helpers;
using Lannoto.PhysicalBackup.JsonWebToken;
using Lannoto.PhysicalBackup.Session;

namespace Lannoto.PhysicalBackup.Attributes
{
    public class JsonWebTokenAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            // The resolved logger is cast to the concrete LannotoLogger, so if the resolver
            // returns any other type the logger is null and every logger?. call below is skipped.
            var logger = actionContext.ControllerContext.Configuration.DependencyResolver.GetService(typeof(ILogger)) as Common.Logging.LannotoLogger;
            try
            {
                var cookies = actionContext.Request.Headers.GetCookies();

                if (!cookies.Any())
                {
                    logger?.Info("No Cookies present");
                    // With no cookies at all there is no JWT to clear, so the base 401 handler is
                    // used here instead of HandleUnauthorized.
                    HandleUnauthorizedRequest(actionContext);
                    return;
                }

                // Only the first cookie header is searched; a JWT cookie that sits in a later
                // Cookie header is not found.
                var tokenValue = cookies.FirstOrDefault()?["JWT"]?.Value;

                if (string.IsNullOrWhiteSpace(tokenValue))
                {
                    logger?.Info("JWT Cookie not present");
                    HandleUnauthorized(actionContext);
                    return;
                }

                var tokenProvider = actionContext.ControllerContext.Configuration.DependencyResolver.GetService(typeof(ITokenProvider)) as TokenProvider;
                
                Tuple<ITokenHeader, ITokenPayload> token;
                ITokenPayload payload;
                SessionProvider sessionProvider;
                UserSessionState userSession;

                try
                {
                    // The two catch blocks split decode failures: an InvalidCredentialException
                    // gives 401, and any other exception gives 500.
                    token = tokenProvider.DecodeJsonWebToken(tokenValue);
                }
                catch (InvalidCredentialException ex)
                {
                    logger?.Error("DecodeJsonWebToken:" + ex.ToString());
                    HandleUnauthorized(actionContext);
                    return;
                }
                catch(Exception ex)
                {
                    logger?.Error("DecodeJsonWebToken ex:" + ex.ToString());
                    HandleInternalServerError(actionContext);
                    return;
                }

                payload = token.Item2;

                sessionProvider = (actionContext.ControllerContext.Configuration.DependencyResolver.GetService(typeof(ISessionProvider)) as SessionProvider);

                // A token whose expiry equals the current UTC time counts as expired. Its
                // server-side session is also invalidated, so the same subject must sign in again.
                if (payload.Expires <= DateTime.UtcNow)
                {
                    logger?.Info("JWT Expired");
                    sessionProvider.Invalidate(payload.Subject);
                    HandleUnauthorized(actionContext);
                    return;
                }

                // The token alone is not enough: a valid, unexpired token still fails when the
                // session store no longer holds a session for its subject.
                userSession = sessionProvider.GetSession(payload.Subject);

                if(userSession == null)
                {
                    logger?.Info("JWT present but no session clearing");
                    HandleUnauthorized(actionContext);
                    return;
                }

                var requestData = (actionContext.RequestContext.Configuration.DependencyResolver.GetService(typeof(IPublicRequestData)) as PublicRequestData);

                if (requestData == null)
                {
                    logger?.Info("requestData null");
                }

                // These values are copied onto the request-scoped data object, which controllers
                // such as ConfigurationController receive as IPublicRequestData.
                requestData.UserId = payload.Subject;
                requestData.Domain = userSession.Domain;
                requestData.Username = userSession.Username;
                requestData.DisplayName = userSession.DisplayName;
                requestData.JsonWebTokenIdentifier = payload.Identifier;
            }
            catch (Exception ex)
            {
                // Any exception not handled above, including one from a resolved service, becomes
                // a 500 with the JWT cookie expired.
                logger?.Error("Authorization: " + ex.ToString());
                HandleInternalServerError(actionContext);
            }
        }
        private void HandleUnauthorized(HttpActionContext actionContext)
        {
            // The base call must come first because it creates actionContext.Response (401), and
            // the expiring cookie is added to that response.
            this.HandleUnauthorizedRequest(actionContext);
            actionContext.Response.Headers.AddCookies(new[] { CookieHelper.ExpireCookie("JWT") });
        }
        private void HandleInternalServerError(HttpActionContext actionContext)
        {
            actionContext.Response = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
            actionContext.Response.Headers.AddCookies(new[] { CookieHelper.ExpireCookie("JWT") });
        }
    }
}
