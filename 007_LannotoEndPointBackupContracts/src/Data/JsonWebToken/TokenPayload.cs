/*
 * Holds the claims of a JSON Web Token plus an XSRF token.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.JsonWebToken
{
	public class TokenPayload : ITokenPayload
	{
		/// <summary>
		/// Leaves every property at its default, such as Guid.Empty for Identifier and
		/// DateTime.MinValue for both times.
		/// </summary>
		public TokenPayload()
		{
		}

		public TokenPayload(string issuer, string subject, string audience, int daysToExpire, string xsrfToken)
		{
			Issuer = issuer;
			Subject = subject;
			Audience = audience;
			XsrfToken = xsrfToken;
			// Expiry counts from a single UtcNow reading: daysToExpire 7 issued at noon UTC
			// expires at noon UTC seven days later, and a negative count gives an expiry in the
			// past.
			DateTime issueTime = DateTime.UtcNow;
			DateTime expire = issueTime;
			expire = expire.AddDays(daysToExpire);
			IssuedAt = issueTime;
			Expires = expire;
			// A fresh Guid gives each token created this way a distinct Identifier.
			Identifier = Guid.NewGuid();
		}

		public string Issuer { get; set; }

		public string Subject { get; set; }

		public string Audience { get; set; }

		public string XsrfToken { get; set; }

		public DateTime Expires { get; set; }

		public DateTime IssuedAt { get; set; }

		public Guid Identifier { get; set; }
	}
}
