/*
 * Holds the claims of a token. The second constructor fills them for a new token: a fixed issuer,
 * issue and not-before times at the current UTC time, a fresh identifier, and an expiry computed
 * from a day count and an optional time zone.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.JsonWebToken;

namespace Lannoto.Services.OffsiteServer.Library.JsonWebToken
{
    public class TokenPayload : ITokenPayload
    {
        /// <summary>
        /// Left empty for JSON deserialization, as done by TokenDecoder.
        /// </summary>
        public TokenPayload()
        {
        }

        public TokenPayload(string subject, List<string> audience, int daysToExpire,
            TimeZoneInfo timeZoneInfo = null)
        {
            Issuer = "Vellarel";
            Subject = subject;
            Audience = audience;

            var issuedAt = DateTime.UtcNow;
            var expires = issuedAt;
            // With a zone, expiry is anchored at 02:00 local time on the local issue day instead
            // of the issue moment. For example, issued at 15:30 UTC in a UTC+2 zone is local
            // 17:30, the anchor 02:00 local is 00:00 UTC, and daysToExpire 1 gives 00:00 UTC the
            // next day.
            if (timeZoneInfo != null)
            {
                var localizedIssuedAt = TimeZoneInfo.ConvertTimeFromUtc(issuedAt, timeZoneInfo);
                expires =
                    TimeZoneInfo.ConvertTimeToUtc(
                        DateTime.SpecifyKind(new DateTime(localizedIssuedAt.Year, localizedIssuedAt.Month, localizedIssuedAt.Day, 2, 0, 0, DateTimeKind.Unspecified), DateTimeKind.Unspecified),
                        timeZoneInfo);
            }

            expires = expires.AddDays(daysToExpire);
            IssuedAt = issuedAt;
            NotBefore = issuedAt;
            Expires = expires;
            Identifier = Guid.NewGuid();
        }

        public string Issuer { get; set; }

        public string Subject { get; set; }

        public List<string> Audience { get; set; }

        public DateTime Expires { get; set; }

        public DateTime NotBefore { get; set; }

        public DateTime IssuedAt { get; set; }

        public Guid Identifier { get; set; }
    }
}
