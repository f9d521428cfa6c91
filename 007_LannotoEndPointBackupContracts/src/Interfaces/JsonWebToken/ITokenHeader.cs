/*
 * Holds the type and algorithm fields of a JSON Web Token header.
 */
namespace Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenHeader
    {
        string Type { get; set; }
        string Algorithm { get; set; }
    }
}
