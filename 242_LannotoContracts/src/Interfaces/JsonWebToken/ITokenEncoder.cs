/*
 * Turns a token payload and a signing key string into an encoded string.
 */
namespace Lannoto.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenEncoder
    {
        string Encode(ITokenPayload payload, string signingKey);
    }
}
