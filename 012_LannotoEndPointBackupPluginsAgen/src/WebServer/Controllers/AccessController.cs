/*
 * Serves the agent's HTTP access endpoints under api/access: sign-in, sign-out, local auto-login,
 * session lookup, machine name and OS support. Sign-in and auto-login each create a fresh GUID
 * user id and a separate GUID XSRF value, and ask the token provider for a JSON web token that
 * carries them. They then store a UserSessionState under that user id and return the token and the
 * XSRF value as JWT and XSRF-TOKEN cookies. Sign-out and session retrieval are marked JsonWebToken
 * and read the caller's user id from the injected request data. Every action logs any exception as
 * text and answers 500 instead of letting it escape.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Web.Http;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Data.Session;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Lannoto.EndPointBackup.Plugins.Agent.Attributes;
using Lannoto.EndPointBackup.Plugins.Agent.Helpers;

namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer.Controllers
{
    /// <summary>
    /// Routes below are relative to this prefix, so sign-in is POST api/access/signin.
    /// </summary>
    [RoutePrefix("api/access")]
    public class AccessController : BaseController
    {
        private readonly ILogger logger;
        private readonly ITokenProvider tokenProvider;
        private readonly ICoreServiceAgent agentCoreService;
        private readonly IPublicRequestData publicRequestData;
        private readonly ISessionProvider sessionProvider;

        /// <summary>
        /// All collaborators are injected, and the controller keeps no state of its own beyond
        /// these references.
        /// </summary>
        public AccessController(ICoreServiceAgent agentCoreService,
            ILogger logger, ISessionProvider sessionProvider, ITokenProvider tokenProvider, IPublicRequestData publicRequestData)
        {
            this.agentCoreService = agentCoreService;
            this.logger = logger;
            this.sessionProvider = sessionProvider;
            this.tokenProvider = tokenProvider;
            this.publicRequestData = publicRequestData;
        }

        [HttpPost]
        [Route("signin")]
        public IHttpActionResult SignIn([FromBody] LoginCredentialsBrief credentials)
        {
            try
            {
                // Domain may be null or blank, since only username and password are required. A
                // missing body binds to null and is also answered with 400 here.
                if (credentials == null || string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrWhiteSpace(credentials.Password))
                {
                    return BadRequest();
                }

                // The plain password is wrapped in LannotoEncryptedString before it is handed to
                // the core service.
                LoginCredentials loginCreds = new LoginCredentials
                {
                    Domain = credentials.Domain,
                    Username = credentials.Username,
                    Password = new LannotoEncryptedString(credentials.Password)
                };
                // Login's Data is the only success test: a null Data is treated as rejected
                // credentials and answered with 400 below, and Outcome is not consulted.
                var loginTask = agentCoreService.Login(loginCreds).Data;

                if (loginTask != null)
                {
                    // Without RememberMe the expiry stays null and is passed as such to
                    // CookieHelper.CreateCookie. With it, both cookies get the same expiry, one
                    // calendar month ahead in UTC.
                    DateTime? cookieExpireOffset = null;
                    if (credentials.RememberMe)
                    {
                        cookieExpireOffset = DateTime.UtcNow.AddMonths(1);
                    }

                    // The session key is a new random GUID, not the account name, so each sign-in
                    // creates a separate session even for the same user.
                    string userId = Guid.NewGuid().ToString();
                    string xsrf = Guid.NewGuid().ToString();
                    ITokenPayload payload;

                    // The same xsrf value goes into the token and into the XSRF-TOKEN cookie,
                    // which lets later requests be matched against the token's XSRF value.
                    string jsonWebToken = this.tokenProvider.EncodeJsonWebToken(userId, string.Empty, xsrf,
                       out payload);

                    // The cast requires the provider's payload to be a TokenPayload. Any other
                    // implementation throws InvalidCastException, which the catch turns into a 500
                    // after the token was already built.
                    this.sessionProvider.SetSession(new UserSessionState
                    {
                        Domain = credentials.Domain,
                        DisplayName = loginTask.DisplayName,
                        UserId = userId,
                        Username = credentials.Username,
                        Token = (TokenPayload)payload
                    });

                    // The body is null, so everything the client receives from a successful
                    // sign-in travels in the two cookies.
                    return this.GenerateResponse(HttpStatusCode.OK, null, new List<CookieHeaderValue>
                    {
                        CookieHelper.CreateCookie("JWT",jsonWebToken, false, true, cookieExpireOffset),
                        CookieHelper.CreateCookie("XSRF-TOKEN",xsrf, false, true,cookieExpireOffset),
                    });

                }
                else
                {
                    return this.BadRequest();
                }

            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [HttpGet]
        [Route("signout")]
        [JsonWebToken]
        public IHttpActionResult Signout()
        {
            try
            {
                // Only the session stored under the caller's user id is dropped, and the response
                // then expires the JWT cookie.
                this.sessionProvider.Invalidate(this.publicRequestData.UserId);

                return this.GenerateResponse(HttpStatusCode.OK, null, new List<CookieHeaderValue> { CookieHelper.ExpireCookie("JWT") });
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [HttpGet]
        [Route("machinename")]
        public IHttpActionResult GetMachineName()
        {
            try
            {
                // Returns the host's name with no token check on this route.
                return this.Ok(Environment.MachineName);
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [HttpGet]
        [Route("isautologin")]
        public IHttpActionResult IsAutoLogin()
        {
            try
            {
                // IsLocal is true only for requests from the same machine, so remote callers get
                // false and no session is created.
                bool localRequest = this.RequestContext.IsLocal;

                if (!localRequest)
                {
                    
                    return this.Ok(false);
                }

                string userId = Guid.NewGuid().ToString();
                string xsrf = Guid.NewGuid().ToString();
                ITokenPayload payload;
                // Auto-login has no RememberMe choice and always sets a one-month expiry on both
                // cookies.
                DateTime expiry = DateTime.UtcNow.AddMonths(1);

                string jsonWebToken = this.tokenProvider.EncodeJsonWebToken(userId, string.Empty, xsrf,
                   out payload);

                // Local sessions share the fixed identity localhost with the machine name as
                // display name, but each still gets its own GUID user id.
                this.sessionProvider.SetSession(new UserSessionState
                {
                    Domain = "localhost",
                    DisplayName = Environment.MachineName,
                    UserId = userId,
                    Username = "localhost",
                    Token = (TokenPayload)payload
                });

                // The body true tells the client it has been signed in, alongside the same pair of
                // cookies that SignIn issues.
                return this.GenerateResponse(HttpStatusCode.OK, true, new List<CookieHeaderValue>
                {
                    CookieHelper.CreateCookie("JWT",jsonWebToken, false, true, expiry),
                    CookieHelper.CreateCookie("XSRF-TOKEN",xsrf, false, true,expiry),
                });

            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [HttpGet]
        [Route("session/retrieve")]
        [JsonWebToken]
        public IHttpActionResult RetrieveSession()
        {
            try
            {
                // Building the session result is left to BaseController.GetSession, given the core
                // service and this request's public data.
                return this.Ok(this.GetSession(this.agentCoreService, this.publicRequestData));
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [HttpGet]
        [Route("checkOsSupport")]
        public IHttpActionResult CheckOsSupport()
        {
            try
            {
                // On success the OS name, the support flag and the TLS 1.2 flag are copied
                // straight from the result's Data.
                var getLocalOsResult = this.agentCoreService.GetLocalOsVersionInfo();
                if(getLocalOsResult.Outcome == Outcome.Success)
                {
                    return this.Ok(new OsSupportedBrief
                                   {
                                       CurrentOs = getLocalOsResult.Data.OsVersion,
                                       OsSupported = getLocalOsResult.Data.IsSupported,
                                       IsTls12Supported = getLocalOsResult.Data.IsTls12Supported
                                   });
                }

                // When the lookup fails, the OS is still reported as a supported Windows 10, but
                // the TLS flag is read from the failed result's Data when it is present.
                return this.Ok(new OsSupportedBrief
                               {
                                   CurrentOs = "Microsoft Windows 10",
                                   OsSupported = true,
                                   IsTls12Supported = getLocalOsResult.Data != null ? getLocalOsResult.Data.IsTls12Supported : false
                               });
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }
    }
}
