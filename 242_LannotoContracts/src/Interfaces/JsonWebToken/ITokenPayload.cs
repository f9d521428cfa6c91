/*
 * Holds token payload claims: issuer, subject, a list of audiences, expiry, not-before and
 * issued-at times, and a Guid identifier.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenPayload
    {
        string Issuer { get; set; }
        string Subject { get; set; }
        List<string> Audience { get; set; }
        DateTime Expires { get; set; }
        DateTime NotBefore { get; set; }
        DateTime IssuedAt { get; set; }
        Guid Identifier { get; set; }
    }
}
