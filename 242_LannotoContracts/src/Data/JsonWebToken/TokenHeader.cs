namespace Lannoto.Contracts.Data.JsonWebToken
{
    using Interfaces.JsonWebToken;


    /// <summary>
    /// The static data associated with the various ways a JsonWebToken needs to be encrypted and signed.
    /// </summary>
    public class TokenHeader : ITokenHeader
    {
        /// <summary>
        /// Plain properties with no defaults; both stay null until set.
        /// </summary>
        public string Type { get; set; }

        public string Algorithm { get; set; }
    }
}
