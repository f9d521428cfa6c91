/*
 * Carries the registered JSON Web Token claims issuer, subject, expiry, issued-at and identifier,
 * with times as DateTime.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenPayload
    {
        string Issuer { get; set; }
        string Subject { get; set; }
        DateTime Expires { get; set; }
        DateTime IssuedAt { get; set; }
        Guid Identifier { get; set; }
    }
}
