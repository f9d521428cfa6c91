/*
 * Guards Web API actions by requiring a session token, which the resolved session provider checks
 * against the client IP. OnAuthorization looks first for a JWT cookie. When that cookie is missing
 * or blank, it falls back to CheckSessionInUrl, which reads a sessionToken route value. Every
 * rejection goes through HandleUnauthorized. That method lets the base class set the unauthorized
 * response, then adds an already expired JWT cookie so the browser drops the stale token.
 * IgnoreJwtValidation skips all of these checks.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces;
using Lannoto.Services.Agent.Worker.Controllers;
using Lannoto.Services.Agent.Worker.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Lannoto.Services.Agent.Worker.Attributes
{
    public class JsonWebTokenAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Passed unchanged to VerifySessionToken on both the cookie path and the route path.
        /// </summary>
        public bool Renew { get; }

        /// <summary>
        /// The named options the controllers give: IgnoreJwtValidation lets every request through
        /// (actions that other services of the product call without a session), ShouldDecodeToken
        /// URL-decodes a session token taken from the route; TokenAsUrlParam, PreventXsrf and
        /// LogAsVmbClient are kept for the actions that name them.
        /// </summary>
        public JsonWebTokenAttribute(bool renew = true, bool ignoreJwtValidation = false, bool tokenAsUrlParam = false, bool shouldDecodeToken = false, bool preventXsrf = false, bool logAsVmbClient = false)
        {
            Renew = renew;
            IgnoreJwtValidation = ignoreJwtValidation;
            TokenAsUrlParam = tokenAsUrlParam;
            ShouldDecodeToken = shouldDecodeToken;
            PreventXsrf = preventXsrf;
            LogAsVmbClient = logAsVmbClient;
        }

        public bool IgnoreJwtValidation { get; }
        public bool TokenAsUrlParam { get; }
        public bool ShouldDecodeToken { get; }
        public bool PreventXsrf { get; }
        public bool LogAsVmbClient { get; }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            // Returning without setting a response lets the action run with no session check at
            // all.
            if (IgnoreJwtValidation)
            {
                return;
            }
            // Only the first cookie header value is searched. Because of the null-conditional
            // chain, a missing header or a missing JWT cookie yields null instead of throwing.
            string jwtInCookie = actionContext.Request.Headers.GetCookies()?.FirstOrDefault()?["JWT"]?.Value;

            if (string.IsNullOrWhiteSpace(jwtInCookie))
            {
                // A request with no usable cookie is not rejected yet, because a token in the
                // route gets a chance first.
                CheckSessionInUrl(actionContext);
                return;
            }
            var isSessionValid = (actionContext.ControllerContext.Configuration.DependencyResolver
              .GetService(typeof(ISessionProvider)) as SessionProvider)
              .VerifySessionToken(jwtInCookie, BaseController.GetClientIp(actionContext.Request), Renew);
            if (!isSessionValid)
            {
                Tracer.Info($"Invalid Json. {actionContext.Request.RequestUri.AbsolutePath}", this);
                HandleUnauthorized(actionContext);
                return;
            }
        }

        private void CheckSessionInUrl(HttpActionContext actionContext)
        {
            if ((actionContext.Request.GetRouteData().Values == null) ||
                (!actionContext.Request.GetRouteData().Values.ContainsKey("sessionToken")))
            {
                HandleUnauthorized(actionContext);
                return;
            }
            var sessionToken = actionContext.Request.GetRouteData().Values["sessionToken"].ToString();
            if (ShouldDecodeToken)
            {
                // For example, a route value holding %2B is turned into + before it is verified.
                sessionToken = HttpUtility.UrlDecode(sessionToken);
            }

            var sessionProvider = actionContext.ControllerContext.Configuration.DependencyResolver
               .GetService(typeof(ISessionProvider)) as SessionProvider;
            // A blank token is refused without calling the provider.
            if (!string.IsNullOrWhiteSpace(sessionToken) &&
                sessionProvider.VerifySessionToken(sessionToken, BaseController.GetClientIp(actionContext.Request), Renew))
            {
                return;
            }
            Tracer.Info($"Json Web Token not provided. {actionContext.Request.RequestUri.AbsolutePath}", this);
            HandleUnauthorized(actionContext);
        }

        private void HandleUnauthorized(HttpActionContext actionContext)
        {
            // The base call sets actionContext.Response, which must exist before the expiring
            // cookie can be added to its headers.
            HandleUnauthorizedRequest(actionContext);
            actionContext.Response.Headers.AddCookies(new List<CookieHeaderValue> { ExpireCookie("JWT") });
        }

        public static CookieHeaderValue ExpireCookie(string name)
        {
            var cookie = new CookieHeaderValue(name, string.Empty);
            cookie.HttpOnly = true;
            cookie.Path = "/";
            // A date in the past, here now minus five days, tells the browser to delete the cookie
            // at once.
            cookie.Expires = DateTimeOffset.UtcNow.AddDays(-5);
            // The path and domain must match the ones the cookie was set with, or the browser
            // keeps the original cookie.
            cookie.Domain = WebConfigurationManager.AppSettings["cookieDomain"];

            return cookie;
        }
    }
}
