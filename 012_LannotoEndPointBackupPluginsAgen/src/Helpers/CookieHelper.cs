/*
 * Builds cookie header values for responses: one with chosen flags and an optional expiry, and one
 * that clears a cookie by name.
 */
using System;
using System.Net.Http.Headers;

namespace Lannoto.EndPointBackup.Plugins.Agent.Helpers
{
	public static class CookieHelper
	{
		public static CookieHeaderValue CreateCookie(string name, string value, bool httpOnly = true, bool secure = true,
			DateTime? expires = null)
		{
			var cookie = new CookieHeaderValue(name, value)
			{
				HttpOnly = httpOnly,
				Path = "/",
				Secure = secure
			};

			if (expires != null)
				cookie.Expires = expires.Value;

			return cookie;
		}

		public static CookieHeaderValue ExpireCookie(string name)
		{
			// An empty value, the same root path and an expiry five days in the past make the
			// client drop the cookie.
			var cookie = new CookieHeaderValue(name, string.Empty)
			{
				HttpOnly = true,
				Path = "/",
				Expires = DateTimeOffset.UtcNow.AddDays(-5)
			};

			return cookie;
		}
	}
}
