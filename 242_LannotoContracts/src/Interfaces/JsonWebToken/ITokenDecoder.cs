/*
 * Decodes a JSON Web Token with a signing key and returns its header and payload as a pair.
 */
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Interfaces.JsonWebToken;

namespace Lannoto.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenDecoder
    {
        LannotoTuple<ITokenHeader, ITokenPayload> Decode(string jsonWebToken, string signingKey);
    }
}
