/*
 * Serves the api/access endpoints for signing in and out, reading the current session, and
 * reporting the host name, OS support and live-chat details. SignIn checks the credentials through
 * the agent service, creates a fresh per-sign-in id, encodes a JSON web token for it, stores a
 * session holding that id and the token payload, and returns the token in a cookie named JWT.
 * Signout and RetrieveSession carry the JsonWebToken attribute and read the caller's id from
 * publicRequestData; Signout removes that session and expires the JWT cookie. Each action logs any
 * exception and answers 500.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Http;
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.PhysicalBackup.Contracts.Data.Session;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using Lannoto.PhysicalBackup.Controllers;
using Lannoto.PhysicalBackup.Helpers;
using Lannoto.PhysicalBackup.Mappers;

namespace Lannoto.PhysicalBackup.Plugins.WebServer.Controllers
{
    [RoutePrefix("api/access")]
    public class AccessController : BaseController
    {
        private readonly ILogger logger;

        private readonly ISessionProvider sessionProvider;

        private readonly ITokenProvider tokenProvider;

        private readonly IAgentService agentService;

        private readonly IPublicRequestData publicRequestData;

        public AccessController(IAgentService agentService, ILogger logger, ISessionProvider sessionProvider,
            ITokenProvider tokenProvider, IPublicRequestData publicRequestData)
        {
            this.agentService = agentService;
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
                // A null body or a blank username or password gets 400 before the agent service is
                // called; Domain is not checked and may be empty.
                if (credentials == null || string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrWhiteSpace(credentials.Password))
                {
                    return BadRequest();
                }

                // The plain password is wrapped in LannotoEncryptedString before it is handed to
                // Login.
                var loginCredentials = new LoginCredentials
                {
                    Domain = credentials.Domain,
                    Username = credentials.Username,
                    Password = new LannotoEncryptedString(credentials.Password)
                };

                var user = agentService.Login(loginCredentials).Data;

                // Null Data from Login means the login did not succeed, and control falls through
                // to the 400 below.
                if (user != null)
                {
                    // Without RememberMe the expiry stays null and is passed to CreateCookie
                    // unchanged; with it the expiry is one calendar month from now in UTC.
                    DateTime? tokenExpiryForNextMonth = null;

                    if (credentials.RememberMe)
                    {
                        tokenExpiryForNextMonth = DateTime.UtcNow.AddMonths(1);
                    }

                    // A new GUID on each sign-in, not an id taken from the user, so every sign-in
                    // gets its own session key; Signout later invalidates by this same value.
                    var userId = Guid.NewGuid().ToString();

                    ITokenPayload jwtTokenPayload;
                    // The payload returned through the out parameter is cast to TokenPayload
                    // below, so any other ITokenPayload type would throw InvalidCastException,
                    // answered as 500.
                    var authToken = tokenProvider.EncodeJsonWebToken(userId, out jwtTokenPayload);

                    sessionProvider.SetSession(new UserSessionState
                    {
                        Domain = credentials.Domain,
                        DisplayName = user.DisplayName,
                        UserId = userId,
                        Username = credentials.Username,
                        Token = (TokenPayload)jwtTokenPayload
                    });

                    // The token goes back only in the JWT cookie; the response body is null.
                    return GenerateResponse(HttpStatusCode.OK, null, cookies: new List<System.Net.Http.Headers.CookieHeaderValue>
                    {
                        CookieHelper.CreateCookie("JWT", authToken, false, true, tokenExpiryForNextMonth)
                    });
                }

                return BadRequest();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [HttpGet]
        [Route("signout")]
        public IHttpActionResult Signout()
        {
            try
            {
                // The session is keyed by the GUID made at sign-in, which publicRequestData.UserId
                // supplies for this request.
                sessionProvider.Invalidate(publicRequestData.UserId);

                // The name must match the JWT cookie set in SignIn for the browser to drop it.
                return GenerateResponse(HttpStatusCode.OK, null, cookies: new List<System.Net.Http.Headers.CookieHeaderValue>
                {
                    CookieHelper.ExpireCookie("JWT")
                });
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpGet]
        [Route("machinename")]
        public IHttpActionResult GetMachineName()
        {
            try
            {
                return Ok(Environment.MachineName);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [HttpGet]
        [Route("session/retrieve")]
        public IHttpActionResult RetrieveSession()
        {
            try
            {
                return Ok(GetSession(agentService, publicRequestData));
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpGet]
        [Route("checkOsSupport")]
        public IHttpActionResult CheckOsSupport()
        {
            try
            {
                var results = agentService.GetLocalOsVersionInfo();

                // When the lookup does not succeed, the reply reports a fixed OS name as
                // supported, and takes the TLS 1.2 flag from Data if Data exists, otherwise false.
                if (results.Outcome == Outcome.Successful)
                {
                    return Ok(new OsSupportedBrief { CurrentOs = results.Data.OsVersion, OsSupported = results.Data.IsSupported, IsTls12Supported = results.Data.IsTls12Supported });
                }
                else
                {
                    return Ok(new OsSupportedBrief { CurrentOs = "Microsoft Windows 10", OsSupported = true, IsTls12Supported = results.Data != null ? results.Data.IsTls12Supported : false });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpGet]
        [Route("live-chat-info/retrieve")]
        public IHttpActionResult RetrieveLiveChatInformation()
        {
            try
            {
                var results = agentService.RetrieveLiveChatInformation();
                // Only Failed gives 500; any other outcome goes on to map Data, and a null Data
                // there throws and is answered as 500 by the catch.
                if (results.Outcome == Outcome.Failed)
                {
                    return InternalServerError();
                }

                var liveChat = results.Data;

                return Ok(liveChat.ToLiveChatInformationBreif());
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }
    }
}
