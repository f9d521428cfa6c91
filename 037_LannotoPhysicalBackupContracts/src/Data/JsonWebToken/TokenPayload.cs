/*
 * Claims for a JSON web token: issuer, subject, issue and expiry times, and a unique id.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;

namespace Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken
{
    public class TokenPayload : ITokenPayload
    {
        /// <summary>
        /// Leaves every claim unset.
        /// </summary>
        public TokenPayload()
        {
        }

        /// <summary>
        /// Issue and expiry times come from one UtcNow read, so Expires is exactly daysToExpire
        /// days after IssuedAt. With 7 it is 168 hours later, and a negative count gives an expiry
        /// in the past. Each call makes a new Identifier.
        /// </summary>
        public TokenPayload(string subject, int daysToExpire)
        {
            Issuer = "Lannoto Limited";
            Subject = subject;
            DateTime utcExpiry = DateTime.UtcNow;
            DateTime expirity = utcExpiry;
            expirity = expirity.AddDays(daysToExpire);
            IssuedAt = utcExpiry;
            Expires = expirity;
            Identifier = Guid.NewGuid();
        }

        public string Issuer { get; set; }

        public string Subject { get; set; }

        public DateTime Expires { get; set; }

        public DateTime IssuedAt { get; set; }

        public Guid Identifier { get; set; }
    }
}
