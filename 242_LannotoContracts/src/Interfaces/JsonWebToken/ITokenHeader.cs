/*
 * Holds a token header's type and algorithm as settable strings.
 */
namespace Lannoto.Contracts.Interfaces.JsonWebToken
{
    public interface ITokenHeader 
    {
        string Type { get; set; }
        string Algorithm { get; set; }
    }
}
