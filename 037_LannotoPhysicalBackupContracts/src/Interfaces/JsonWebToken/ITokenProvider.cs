/*
 * Encodes a token from a subject, handing back its payload via out, and decodes tokens to header
 * and payload.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenProvider
    {
        string EncodeJsonWebToken(string subject, out ITokenPayload payload);
        Tuple<ITokenHeader, ITokenPayload> DecodeJsonWebToken(string jsonWebToken);
    }
}
