/*
 * Builds a token string of three dot-separated parts. The header and payload are serialized to
 * JSON, UTF-8 encoded and base64-encoded, and each base64 string is AES-encrypted with parameters
 * derived from the constructor's key. An HMAC-SHA512 signature is computed over the unencrypted
 * base64 header and payload. TokenDecoder reverses these steps and checks the signature against
 * the same plaintext.
 */
using System;
using Lannoto.Base.Security;
using Lannoto.Contracts.Data.JsonWebToken;
using Lannoto.Contracts.Interfaces.JsonWebToken;
using Newtonsoft.Json;
using System.Text;

namespace Lannoto.Services.OffsiteServer.Library.JsonWebToken
{
    public class TokenEncoder : ITokenEncoder
    {
        private readonly ITokenHeader header;
        private readonly ISymmetricParameters symmetricParameters;

        public TokenEncoder(string encryptionKey)
        {
            symmetricParameters = PkcManager.AesGenerateSymmetricParameters(encryptionKey, false);

            // The header is fixed per instance, so every token from this encoder carries the same
            // type and algorithm values.
            header = new TokenHeader
            {
                Type = "SessionId",
                Algorithm = "SHA512"
            };
        }

        private static Encoding Encoding => Encoding.UTF8;

        public string Encode(ITokenPayload payload, string signingKey)
        {
            try
            {
                var headerBytes = EncodeHeader(header);
                var payloadBytes = EncodePayload(payload);
                var encryptedHeader = PkcManager.AesEncrypt(headerBytes, symmetricParameters);
                var encryptedPayload = PkcManager.AesEncrypt(payloadBytes, symmetricParameters);
                // The base64 text is signed before encryption, not the encrypted segments, so a
                // verifier must decrypt first and sign the same dot-joined string.
                var decodedResult = headerBytes + "." + payloadBytes;
                var signature = PkcManager.HmacSha512Sign(decodedResult, signingKey);

                var jsonWebToken = encryptedHeader + "." + encryptedPayload + "." + signature;
                return jsonWebToken;
            }
            catch (Exception ex)
            {
                // Errors from the helper methods arrive here already wrapped as code 002 or 003
                // and are wrapped once more as 001.
                throw new Exception("INTERR_TOKENENCODER_001", ex);
            }
        }

        private static string EncodeHeader(ITokenHeader authHeader)
        {
            try
            {
                var json = JsonConvert.SerializeObject(authHeader);
                var bytes = Encoding.GetBytes(json);
                var encodedJwt = Convert.ToBase64String(bytes);
                return encodedJwt;
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_TOKENENCODER_002", ex);
            }
        }

        private static string EncodePayload(ITokenPayload payload)
        {
            try
            {
                var json = JsonConvert.SerializeObject(payload);
                var bytes = Encoding.GetBytes(json);
                var encodedPayload = Convert.ToBase64String(bytes);
                return encodedPayload;
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_TOKENENCODER_003", ex);
            }
        }
    }
}
