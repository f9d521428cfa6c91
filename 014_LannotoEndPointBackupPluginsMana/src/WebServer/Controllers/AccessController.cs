/*
 * Serves HTTP endpoints under api/access for signing in and out, reading the current session, and
 * reporting host and OS details. Sign-in checks credentials through the core service manager,
 * creates a fresh token id and XSRF value, stores a session keyed by that id, and returns a JWT
 * and the XSRF value as cookies. Sign-out and session retrieval later work from the user id that
 * publicRequestData holds for the request. Every action logs any exception and answers 500 rather
 * than letting it propagate.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Data.Session;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Lannoto.EndPointBackup.Plugins.Manager.Attributes;
using Lannoto.EndPointBackup.Plugins.Manager.Helpers;
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Web.Http;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers
{
    [RoutePrefix("api/access")]
    public class AccessController : BaseController
    {
        private readonly ILogger logger;

        private readonly ISessionProvider sessionProvider;
        private readonly ITokenProvider tokenProvider;

        private readonly ICoreServiceManager coreServiceManager;
        /// <summary>
        /// Signout passes this object's UserId to the session provider, and SignIn stores its
        /// sessions under the generated token id as UserId.
        /// </summary>
        private readonly IPublicRequestData publicRequestData;

        public AccessController(ICoreServiceManager coreServiceManager, ILogger logger, ISessionProvider sessionProvider, ITokenProvider tokenProvider, IPublicRequestData publicRequestData)
        {
            this.coreServiceManager = coreServiceManager;
            this.logger = logger;
            this.sessionProvider = sessionProvider;
            this.tokenProvider = tokenProvider;
            this.publicRequestData = publicRequestData;
        }

        [HttpPost, Route("signin")]
        public IHttpActionResult SignIn([FromBody]LoginCredentialsBrief credentials)
        {
            try
            {
                // Domain is not checked, so it may be null or blank. A missing username or
                // password returns 400 before any login attempt is made.
                if (credentials == null || string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrWhiteSpace(credentials.Password))
                {
                    return BadRequest();
                }
                var loginCredentials = new LoginCredentials
                {
                    Domain = credentials.Domain,
                    Username = credentials.Username,
                    Password = new LannotoEncryptedString(credentials.Password)
                };
                // A failed login is detected only by Data being null, and then the action falls
                // through to the 400 at the end.
                var userDetails = coreServiceManager.Login(loginCredentials).Data;
                if (userDetails != null)
                {
                    // With RememberMe off, a null expiry goes to the cookie helper. With it on,
                    // AddMonths clamps the day to the next month's length, so the last day of a
                    // long month maps to the last day of the next.
                    DateTime? cookieExpiryDate = null;
                    if (credentials.RememberMe)
                    {
                        cookieExpiryDate = DateTime.UtcNow.AddMonths(1);
                    }
                    // The token id doubles as the session's UserId. The XSRF value is passed into
                    // the JWT encoding and also returned as its own cookie.
                    string tokenId = Guid.NewGuid().ToString();
                    var xsrfToken = Guid.NewGuid().ToString();
                    ITokenPayload tokenPayload;
                    // An empty string is passed as the second argument, and the payload that comes
                    // back through the out parameter is what the session stores.
                    var jwtToken = tokenProvider.EncodeJsonWebToken(tokenId, "", xsrfToken, out tokenPayload);
                    // The cast throws InvalidCastException if the provider returns a different
                    // ITokenPayload implementation, and the catch turns that into a 500.
                    sessionProvider.SetSession(new UserSessionState
                    {
                        Domain = credentials.Domain,
                        DisplayName = userDetails.DisplayName,
                        UserId = tokenId,
                        Username = credentials.Username,
                        Token = (Contracts.Data.JsonWebToken.TokenPayload)tokenPayload,
                    });
                    // Both cookies get the same flags and the same expiry, and the response body
                    // is null.
                    return GenerateResponse(HttpStatusCode.OK, null, new System.Collections.Generic.List<CookieHeaderValue> { CookieHelper.CreateCookie("JWT", jwtToken, false, true, cookieExpiryDate), CookieHelper.CreateCookie("XSRF-TOKEN", xsrfToken, false, true, cookieExpiryDate) });
                }
                return BadRequest();
            }
            catch (Exception exception)
            {
                logger.Error(exception.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [HttpGet, Route("signout")]
        public IHttpActionResult Signout()
        {
            try
            {
                // The session is invalidated before the cookie list is built, so an exception here
                // returns 500 without expiring the cookie.
                sessionProvider.Invalidate(publicRequestData.UserId);
                return GenerateResponse(HttpStatusCode.OK, null, new System.Collections.Generic.List<CookieHeaderValue> { CookieHelper.ExpireCookie("JWT") });
            }
            catch (Exception exception)
            {
                logger.Error(exception.ToString());
                return InternalServerError();
            }
        }

        /// <summary>
        /// Unlike signout and session/retrieve, this route carries no JsonWebToken attribute.
        /// </summary>
        [HttpGet, Route("machinename")]
        public IHttpActionResult GetMachineName()
        {
            try
            {
                return Ok(Environment.MachineName);
            }
            catch (Exception exception)
            {
                logger.Error(exception.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [HttpGet, Route("session/retrieve")]
        public IHttpActionResult RetrieveSession()
        {
            try
            {
                // The session lookup is delegated to the base class helper, using this
                // controller's service manager and request data.
                return Ok(GetSession(coreServiceManager, publicRequestData));
            }
            catch (Exception exception)
            {
                logger.Error(exception.ToString());
                return InternalServerError();
            }
        }

        [HttpGet, Route("checkOsSupport")]
        public IHttpActionResult CheckOsSupport()
        {
            try
            {
                var resultOsVersionInfo = coreServiceManager.GetLocalOsVersionInfo();

                // On success, the OS name, the supported flag and the TLS 1.2 flag are copied
                // straight from Data.
                if (resultOsVersionInfo.Outcome == Outcome.Success)
                {
                    return Ok(new OsSupportedBrief()
                    {
                        CurrentOs = resultOsVersionInfo.Data.OsVersion,
                        OsSupported = resultOsVersionInfo.Data.IsSupported,
                        IsTls12Supported = resultOsVersionInfo.Data.IsTls12Supported
                    });
                }
                else
                {
                    // When the lookup does not succeed, the reply reports "Microsoft Windows 10"
                    // as supported. The TLS flag is read from Data when it is present.
                    return Ok(new OsSupportedBrief()
                    {
                        CurrentOs = "Microsoft Windows 10",
                        OsSupported = true,
                        IsTls12Supported = resultOsVersionInfo.Data != null ? resultOsVersionInfo.Data.IsTls12Supported : false
                    });
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception.ToString());
                return InternalServerError();
            }
        }
    }
}
