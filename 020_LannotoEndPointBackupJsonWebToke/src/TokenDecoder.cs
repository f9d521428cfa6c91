/*
 * Verifies and unpacks tokens made by TokenEncoder. The first two dot-separated segments are
 * AES-decrypted with a key derived from the password and a fixed pepper. The signature is then
 * recomputed over the decrypted "header.payload" text and compared with the third segment. Only
 * after that are the header and payload read from Base64 JSON into objects.
 */
using Lannoto.Common.Encryption;
using Lannoto.EndPointBackup.Contracts.Data.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Security;
using Newtonsoft.Json;
using System;
using System.Security.Authentication;
using System.Text;

namespace Lannoto.EndPointBackup.JsonWebToken
{
    using Constants = Lannoto.EndPointBackup.Providers.Security.Constants;

    internal class TokenDecoder
    {
        private readonly EncryptionKey encryptionKey;
        private readonly ICryptographyProvider cryptographyProvider;

        private static Encoding Encoding => Encoding.UTF8;

        public TokenDecoder(ICryptographyProvider cryptographyProvider, string password)
        {
            this.cryptographyProvider = cryptographyProvider;
            // This is derived the same way as in TokenEncoder, so a token only decodes when both
            // were built with the same password.
            this.encryptionKey = this.cryptographyProvider.CreateEncryptionKey(password, Constants.JwtPepper);
        }

        public Tuple<ITokenHeader, ITokenPayload> Decode(string jsonWebToken, string signingKey)
        {
            try
            {
                var segments = jsonWebToken.Split('.');
                if (segments.Length != 3) throw new InvalidCredentialException("INTERR_TOKENDECODER_001");

                var encodedHeader = this.cryptographyProvider.AesDecrypt(segments[0], this.encryptionKey);
                var encodedPayload = this.cryptographyProvider.AesDecrypt(segments[1], this.encryptionKey);
                var decryptedToken = encodedHeader + "." + encodedPayload;

                // The HMAC covers the Base64 text before encryption, matching what TokenEncoder
                // signs, so decryption must come first and both sides need the same signing key.
                if (!SignaturesMatch(this.cryptographyProvider.HmacSha512Sign(decryptedToken, signingKey), segments[2]))
                    throw new InvalidCredentialException("INTERR_TOKENDECODER_002");

                var header = DecodeHeader(encodedHeader);
                var payload = DecodePayload(encodedPayload);

                return new Tuple<ITokenHeader, ITokenPayload>(header, payload);
            }
            catch (Exception e)
            {
                // Every failure, including the two thrown above and any malformed Base64 or JSON,
                // ends up here, so callers always see code 003 with the specific cause as the
                // inner exception.
                throw new InvalidCredentialException("INTERR_TOKENDECODER_003", e);
            }
        }

        /// <summary>
        /// Does not stop at the first mismatch: it visits each position of the shorter string and
        /// folds in the length difference. "abc" against "abd" gives 'c'^'d' = 7, and "ab" against
        /// "abc" gives 2^3 = 1, so both return false.
        /// </summary>
        private static bool SignaturesMatch(string expected, string actual)
        {
            if (expected == null || actual == null) return false;

            var difference = expected.Length ^ actual.Length;
            for (var i = 0; i < expected.Length && i < actual.Length; i++)
                difference |= expected[i] ^ actual[i];

            return difference == 0;
        }

        private static ITokenHeader DecodeHeader(string encodedAuthHeader)
        {
            try
            {
                // The decrypted segment must be valid Base64 of UTF-8 JSON, otherwise conversion
                // or deserialisation throws.
                var bytes = Convert.FromBase64String(encodedAuthHeader);
                return JsonConvert.DeserializeObject<TokenHeader>(Encoding.GetString(bytes));
            }
            catch (Exception e)
            {
                throw new Exception("INTERR_TOKENDECODER_004", e);
            }
        }

        private static ITokenPayload DecodePayload(string encodedPayload)
        {
            try
            {
                var bytes = Convert.FromBase64String(encodedPayload);
                return JsonConvert.DeserializeObject<TokenPayload>(Encoding.GetString(bytes));
            }
            catch (Exception e)
            {
                throw new Exception("INTERR_TOKENDECODER_005", e);
            }
        }
    }
}
