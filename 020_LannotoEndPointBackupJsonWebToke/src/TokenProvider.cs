/*
 * Issues and reads tokens with the keys given at construction. Each call builds a fresh
 * TokenEncoder or TokenDecoder, which derives the AES key again from the stored encryptionKey
 * string.
 */
using System;
using Lannoto.EndPointBackup.Contracts.Data.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;

namespace Lannoto.EndPointBackup.JsonWebToken
{
    public class TokenProvider : ITokenProvider
    {
        private readonly string signingKey;
        private readonly string encryptionKey;
        private readonly ICryptographyProvider cryptographyProvider;

        public TokenProvider(ICryptographyProvider cryptographyProvider, string encryptionKey, string signingKey)
        {
            this.signingKey = signingKey;
            this.encryptionKey = encryptionKey;
            this.cryptographyProvider = cryptographyProvider;
        }

        private const int ValidPeriodMinutes = 30; //can change to shorter if this period is too long
        /// <summary>
        /// The created payload is handed back through the out parameter along with the token. It
        /// holds a fixed string, the caller's subject, audience and XSRF token, and
        /// ValidPeriodMinutes.
        /// </summary>
        public string EncodeJsonWebToken(string subject, string audience, string xsrfToken, out ITokenPayload payload)
        {
            try
            {
                const int validPeriodMinutes = ValidPeriodMinutes;
                var encoder = new TokenEncoder(this.cryptographyProvider, this.encryptionKey);
                payload = new TokenPayload("Lannoto Limited", subject, audience, validPeriodMinutes, xsrfToken);
                var jsonWebToken = encoder.Encode(payload, this.signingKey);
                return jsonWebToken;
            }
            catch (Exception e)
            {
                throw new Exception("INTERR_TOKENPROVIDER_001", e);
            }
        }

        /// <summary>
        /// A rejected token reaches the caller as code 002 wrapping the decoder's
        /// InvalidCredentialException. Callers must inspect the inner exception to tell a bad token
        /// from other errors.
        /// </summary>
        public Tuple<ITokenHeader, ITokenPayload> DecodeJsonWebToken(string jsonWebToken)
        {
            try
            {
                var decoder = new TokenDecoder(this.cryptographyProvider, this.encryptionKey);
                return decoder.Decode(jsonWebToken, this.signingKey);
            }
            catch (Exception e)
            {
                throw new Exception("INTERR_TOKENPROVIDER_002", e);
            }
        }
    }
}
