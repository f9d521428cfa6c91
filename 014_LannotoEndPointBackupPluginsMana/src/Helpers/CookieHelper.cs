/*
 * Builds Set-Cookie header values for Web API responses. One method issues a cookie that covers
 * the whole site. The other replaces a named cookie with an empty one that has already expired, so
 * the client drops it.
 */
using System;
using System.Net.Http.Headers;

namespace Lannoto.EndPointBackup.Plugins.Manager.Helpers
{
    public static class CookieHelper
    {
        public static CookieHeaderValue CreateCookie(string name, string value, bool httpOnly = true, bool secure = true, DateTime? expires = null)
        {
            var cookie = new CookieHeaderValue(name, value)
            {
                HttpOnly = httpOnly,
                Path = "/",
                Secure = secure
            };

            // A null expiry leaves out the Expires attribute, so the browser keeps the cookie only
            // for the session. A DateTime is converted to DateTimeOffset here.
            if (expires != null)
            {
                cookie.Expires = expires;
            }

            return cookie;
        }

        public static CookieHeaderValue ExpireCookie(string name)
        {
            // The path "/" matches the path that CreateCookie sets, so this cookie overwrites that
            // one. Setting Expires to five days before now makes the client discard it.
            return new CookieHeaderValue(name, string.Empty)
            {
                HttpOnly = true,
                Path = "/",
                Expires = DateTimeOffset.UtcNow.AddDays(-5)
            };
        }
    }
}
