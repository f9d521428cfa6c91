/*
 * Builds cookies for response headers with path set to /, so setting a cookie and expiring one of
 * the same name target the same cookie.
 */
using System;
using System.Net.Http.Headers;

namespace Lannoto.PhysicalBackup.Helpers
{
    public static class CookieHelper
    {
        /// <summary>
        /// HttpOnly and Secure default to true. Without an expiry no Expires attribute is set, so
        /// the cookie lasts only for the browser session.
        /// </summary>
        public static CookieHeaderValue CreateCookie(string name, string value, bool httpOnly = true, bool secure = true, DateTime? expires = null)
        {
            var cookie = new CookieHeaderValue(name, value)
            {
                HttpOnly = httpOnly,
                Path = "/",
                Secure = secure
            };

            if (expires.HasValue)
            {
                cookie.Expires = expires.Value;
            }

            return cookie;
        }

        /// <summary>
        /// An empty value with an expiry five days in the past makes the browser drop the cookie.
        /// </summary>
        public static CookieHeaderValue ExpireCookie(string name)
        {
            return new CookieHeaderValue(name, string.Empty)
            {
                HttpOnly = true,
                Path = "/",
                Expires = DateTimeOffset.UtcNow.AddDays(-5)
            };
        }
    }
}
