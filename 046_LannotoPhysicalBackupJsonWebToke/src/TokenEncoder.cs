/*
 * Builds an encrypted, signed token. The fixed header and the given payload are each serialized to
 * JSON, UTF-8 encoded, Base64 encoded, then AES-encrypted with parameters derived once from the
 * encryption key. The signature is an HMAC-SHA512 over the unencrypted Base64 header and payload
 * joined by a dot, appended as the third dot-separated part.
 */
using System;
using System.Text;
using Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.JsonWebToken
{
  internal class TokenEncoder : ITokenEncoder
  {
    private readonly ITokenHeader header;
    private readonly ICryptographyProvider cryptographyProvider;
    private readonly ISymmetricParameters symmetricParameters;

    public TokenEncoder(ICryptographyProvider cryptographyProvider, string encryptionKey)
    {
      this.cryptographyProvider = cryptographyProvider;
      this.symmetricParameters = this.cryptographyProvider.AesGenerateSymmetricParameters(encryptionKey, false);

      // Every token from this instance carries this same header, and the decoder only parses it
      // without checking its values.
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
        var encodedAuthHeader = EncodeHeader(this.header);
        var encodedPayload = EncodePayload(payload);
        
        var encryptedHeader = this.cryptographyProvider.AesEncrypt(encodedAuthHeader, this.symmetricParameters);
        var encryptedPayload = this.cryptographyProvider.AesEncrypt(encodedPayload, this.symmetricParameters);

        // Signing the Base64 text rather than the ciphertext lets the decoder verify after
        // decrypting, so both sides must build this string identically.
        var toBeSigned = encodedAuthHeader + "." + encodedPayload;

        return encryptedHeader + "." + encryptedPayload + "." + this.cryptographyProvider.HmacSha512Sign(toBeSigned, signingKey);
      }
      catch (Exception e)
      {
        throw new Exception("INTERR_TOKENENCODER_001", e);
      }     
    }

    private static string EncodeHeader(ITokenHeader authHeader)
    {
      try
      {
        var jsonData = JsonConvert.SerializeObject(authHeader);
        // UTF-8 bytes then Base64, the inverse of the decoder's FromBase64String followed by
        // GetString.
        return Convert.ToBase64String(Encoding.GetBytes(jsonData));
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
        var jsonData = JsonConvert.SerializeObject(payload);
        return Convert.ToBase64String(Encoding.GetBytes(jsonData));
      }
      catch (Exception e)
      {
        throw new Exception("INTERR_TOKENENCODER_003", e);
      }
    }
  }
}
