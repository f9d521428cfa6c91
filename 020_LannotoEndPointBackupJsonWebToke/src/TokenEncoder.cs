/*
 * Builds the tokens that TokenDecoder reads. The header and payload are each serialised to JSON,
 * UTF-8 encoded, converted to Base64, then AES-encrypted with a key derived from the password and
 * a fixed pepper. The third segment is an HMAC-SHA512 of the unencrypted "header.payload" text.
 * The header is fixed at construction and shared by every Encode call.
 */
using Lannoto.Common.Encryption;
using Lannoto.EndPointBackup.Contracts.Data.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Security;
using Newtonsoft.Json;
using System;
using System.Text;

namespace Lannoto.EndPointBackup.JsonWebToken
{
    using Constants = Lannoto.EndPointBackup.Providers.Security.Constants;

    internal class TokenEncoder : ITokenEncoder
    {
        private readonly EncryptionKey encryptionKey;
        private readonly ITokenHeader header;
        private readonly ICryptographyProvider cryptographyProvider;

        public TokenEncoder(ICryptographyProvider cryptographyProvider, string password)
        {
            this.cryptographyProvider = cryptographyProvider;
            this.encryptionKey = this.cryptographyProvider.CreateEncryptionKey(password, Constants.JwtPepper);

            // Every token from this instance carries this same header; TokenDecoder deserialises
            // it but never checks these values.
            this.header = new TokenHeader
            {
                Type = "JsonWebToken",
                Algorithm = "SHA512"
            };
        }

        private static Encoding Encoding => Encoding.UTF8;

        public string Encode(ITokenPayload payload, string signingKey)
        {
            try
            {

                var encodedHeader = EncodeHeader(this.header);
                var encodedPayload = EncodePayload(payload);
                var encryptedHeader = this.cryptographyProvider.AesEncrypt(encodedHeader, this.encryptionKey);
                var encryptedPayload = this.cryptographyProvider.AesEncrypt(encodedPayload, this.encryptionKey);
                // The signature is taken over the Base64 text rather than the ciphertext, so a
                // reader must decrypt both segments before it can verify.
                var token = encodedHeader + "." + encodedPayload;

                // The result has the form encryptedHeader.encryptedPayload.signature, which gives
                // the three segments TokenDecoder splits on dots.
                return encryptedHeader + "." + encryptedPayload + "." + this.cryptographyProvider.HmacSha512Sign(token, signingKey);
            }
            catch (Exception e)
            {
                // Failures from the helpers arrive already wrapped as 002 or 003 and are wrapped
                // again here as 001.
                throw new Exception("INTERR_TOKENENCODER_001", e);
            }
        }

        private static string EncodeHeader(ITokenHeader authHeader)
        {
            try
            {
                var authHeaderSerialised = JsonConvert.SerializeObject(authHeader);
                var authBytes = Encoding.GetBytes(authHeaderSerialised);

                return Convert.ToBase64String(authBytes);
            }
            catch (Exception e)
            {
                throw new Exception("INTERR_TOKENENCODER_002", e);
            }
        }


        private static string EncodePayload(ITokenPayload payload)
        {
            try
            {
                var payloadSerialised = JsonConvert.SerializeObject(payload);
                var bytes = Encoding.GetBytes(payloadSerialised);

                return Convert.ToBase64String(bytes);
            }
            catch (Exception e)
            {
                throw new Exception("INTERR_TOKENENCODER_003", e);
            }
        }
    }
}
