/*
 * Holds the token type and signing algorithm of a JSON Web Token header.
 */
namespace Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenHeader
    {
        string Type { get; set; }
        string Algorithm { get; set; }
    }
}
