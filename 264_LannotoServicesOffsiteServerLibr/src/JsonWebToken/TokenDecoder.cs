/*
 * Turns a three-part token string back into a header and payload. The first two dot-separated
 * segments are decrypted with AES parameters derived once in the constructor. An HMAC-SHA512
 * signature is then recomputed over the decrypted text and compared with the third segment. Only
 * after that match are the decrypted segments base64-decoded and deserialized from JSON. It
 * reverses TokenEncoder, which signs the base64 text before encrypting it.
 */
using System;
using System.Security.Authentication;
using Lannoto.Base.Security;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.JsonWebToken;
using Lannoto.Contracts.Interfaces.JsonWebToken;
using Newtonsoft.Json;
using System.Text;

namespace Lannoto.Services.OffsiteServer.Library.JsonWebToken
{
    public class TokenDecoder
    {
        /// <summary>
        /// Derived once from the encryption key and reused by every Decode call, so the key must be
        /// the one the matching TokenEncoder was built with.
        /// </summary>
        private readonly ISymmetricParameters symmetricParameters;

        public TokenDecoder(string encryptionKey)
        {
            symmetricParameters = PkcManager.AesGenerateSymmetricParameters(encryptionKey, false);
        }

        private static Encoding Encoding => Encoding.UTF8;

        public LannotoTuple<ITokenHeader, ITokenPayload> Decode(string jsonWebToken, string signingKey)
        {
            try
            {
                var segments = jsonWebToken.Split('.');
                // A token with more or fewer than two dots, such as "a.b" or "a.b.c.d", is
                // rejected here.
                if (segments.Length != 3)
                    throw new InvalidCredentialException("INTERR_TOKENDECODER_001");

                var encodedHeader = PkcManager.AesDecrypt(segments[0], symmetricParameters);
                var encodedPayload = PkcManager.AesDecrypt(segments[1], symmetricParameters);
                // The signature is recomputed over the plaintext base64 header and payload joined
                // by a dot, the same string TokenEncoder signs. Any change to an encrypted
                // segment, or a different signing key, makes the comparison fail.
                var decodedJsonWebToken = encodedHeader + "." + encodedPayload;
                var decryptedSignature = segments[2];
                if (decryptedSignature != PkcManager.HmacSha512Sign(decodedJsonWebToken, signingKey))
                    throw new InvalidCredentialException("INTERR_TOKENDECODER_002");

                var header = DecodeHeader(encodedHeader);
                var payload = DecodePayload(encodedPayload);

                return new LannotoTuple<ITokenHeader, ITokenPayload>(header, payload);
            }
            catch (Exception ex)
            {
                // Every failure, including the segment-count and signature checks above and the
                // decode errors below, surfaces as code 003 with the original exception inside.
                throw new InvalidCredentialException("INTERR_TOKENDECODER_003", ex);
            }
        }

        private static ITokenHeader DecodeHeader(string encodedAuthHeader)
        {
            try
            {
                // Expects the decrypted segment to be base64 of UTF-8 JSON; malformed base64
                // throws FormatException, which is rewrapped as code 004.
                var bytes = Convert.FromBase64String(encodedAuthHeader);

                var decodedHeader = Encoding.GetString(bytes);

                return JsonConvert.DeserializeObject<TokenHeader>(decodedHeader);
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_TOKENDECODER_004", ex);
            }
        }

        private static ITokenPayload DecodePayload(string encodedPayload)
        {
            try
            {
                var bytes = Convert.FromBase64String(encodedPayload);

                var decodedPayload = Encoding.GetString(bytes);

                return JsonConvert.DeserializeObject<TokenPayload>(decodedPayload);
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_TOKENDECODER_005", ex);
            }
        }
    }
}
