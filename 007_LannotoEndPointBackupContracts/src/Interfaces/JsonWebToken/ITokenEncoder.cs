namespace Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken
{
    /// <summary>
    /// The result is expected to be a signed compact JWT. A decoder must check it with the same
    /// signingKey.
    /// </summary>
    public interface ITokenEncoder
    {
        /// <summary>
        /// Encodes the payload using HS512 signing.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <param name="signingKey">The signing key.</param>
        string Encode(ITokenPayload payload, string signingKey);
    }
}
