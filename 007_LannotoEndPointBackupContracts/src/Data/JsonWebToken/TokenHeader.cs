using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.JsonWebToken
{
    /// <summary>
    /// Header claims of a JSON web token.
    /// </summary>
    public class TokenHeader : ITokenHeader
    {
        /// <summary>
	    /// Gets or sets the Type header claim.
	    /// </summary>
	    public string Type { get; set; }

        /// <summary>
        /// Gets or sets the Algorithm header claim.
        /// </summary>
        public string Algorithm { get; set; }
    }
}
