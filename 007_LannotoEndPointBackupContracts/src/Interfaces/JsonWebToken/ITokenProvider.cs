using System;

namespace Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken
{
    /// <summary>
    /// Provides functions for generating and decoding JsonWebTokens.
    /// See https://jwt.io/
    /// </summary>
    public interface ITokenProvider
    {
        /// <summary>
        /// Encodes the JWT.
        /// </summary>
        /// <param name="subject">The technical identifier for the endpoint</param>
        /// <param name="audience">The expected audience</param>
        /// <param name="xsrfToken">Random token used to protect against XSRF. MUST match the base64 token in the session state or the Authorize attribute will deny. Only used for HTTP requests, ignored for socket communication.</param>
        /// <param name="payload">The payload.</param>
        /// <returns>Base64Url encoded token</returns>
        string EncodeJsonWebToken(string subject, string audience, string xsrfToken, out ITokenPayload payload);

        /// <summary>
        /// Decodes the JWT.
        /// </summary>
        /// <param name="jsonWebToken">The json web token.</param>
        /// <returns>A tuple with the header and payload.</returns>
        Tuple<ITokenHeader, ITokenPayload> DecodeJsonWebToken(string jsonWebToken);
    }
}
