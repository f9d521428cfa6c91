/*
 * Carries the claims of a JSON Web Token: issuer, subject, audience, an XSRF token, issue and
 * expiry times, and a Guid identifier.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenPayload
    {
        string Issuer { get; set; }
        string Subject { get; set; }
        string Audience { get; set; }
        string XsrfToken { get; set; }
        DateTime Expires { get; set; }
        DateTime IssuedAt { get; set; }
        Guid Identifier { get; set; }
    }
}
