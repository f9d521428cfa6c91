/*
 * JSON web token header giving the token type and the signing algorithm.
 */
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;

namespace Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken
{
    public class TokenHeader : ITokenHeader
    {
        public string Type { get; set; }
        public string Algorithm { get; set; }
    }
}
