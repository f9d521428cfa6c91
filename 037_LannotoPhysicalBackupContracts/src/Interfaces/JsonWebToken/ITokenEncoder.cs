/*
 * Serializes a token payload into a string signed with signingKey.
 */
namespace Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenEncoder
    {
        string Encode(ITokenPayload payload, string signingKey);
    }
}
