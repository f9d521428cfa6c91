/*
 * Reverses the encoder's token format. It splits a three-part dotted string and AES-decrypts the
 * first two parts back to Base64 text. It then recomputes an HMAC-SHA512 over that text and
 * compares the result with the third part before parsing the header and payload JSON. The AES
 * parameters are derived once, from the encryption key, and reused for both parts, while the
 * signing key arrives with each call.
 */
using System;
using System.Security.Authentication;
using System.Text;
using Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.JsonWebToken
{
  internal class TokenDecoder
  {
    private readonly ICryptographyProvider cryptographyProvider;
    private readonly ISymmetricParameters symmetricParameters;

    public TokenDecoder(ICryptographyProvider cryptographyProvider, string encryptionKey)
    {
      this.cryptographyProvider = cryptographyProvider;
      // Both token parts are decrypted with these parameters, so they must come from the same key
      // and flag the encoder uses.
      this.symmetricParameters = this.cryptographyProvider.AesGenerateSymmetricParameters(encryptionKey, false);
    }

    private static Encoding Encoding => Encoding.UTF8;

    public Tuple<ITokenHeader, ITokenPayload> Decode(string jsonWebToken, string signingKey)
    {
      try
      {
        var tokenParts = jsonWebToken.Split('.');
        
        if (tokenParts.Length != 3)
        {
          throw new InvalidCredentialException("INTERR_TOKENDECODER_001");
        }
  
        var encodedHeader = this.cryptographyProvider.AesDecrypt(tokenParts[0], this.symmetricParameters);
        var encodedPayload = this.cryptographyProvider.AesDecrypt(tokenParts[1], this.symmetricParameters);
        var toBeSigned = encodedHeader + "." + encodedPayload;
        
        // The signature covers the decrypted Base64 strings joined by a dot, not the ciphertext,
        // matching the string the encoder signs.
        var validSignature = FixedTimeEquals(tokenParts[2], this.cryptographyProvider.HmacSha512Sign(toBeSigned, signingKey));
        
        if (!validSignature)
        {
          throw new InvalidCredentialException("INTERR_TOKENDECODER_002");
        }
        
        ITokenHeader header = DecodeHeader(encodedHeader);
        ITokenPayload payload = DecodePayload(encodedPayload);
        
        return new Tuple<ITokenHeader, ITokenPayload>(header, payload);
      }
      catch (Exception e)
      {
        // Every failure, including the 001 and 002 rejections above, leaves this method as code
        // 003, with the earlier exception kept as the inner one.
        throw new InvalidCredentialException("INTERR_TOKENDECODER_003", e);
      }
    }

    private static bool FixedTimeEquals(string left, string right)
    {
      if (left == null || right == null)
      {
        // Two nulls compare equal, and one null never matches a string.
        return left == right;
      }

      // Starts non-zero whenever the lengths differ (for example 4 ^ 5 = 1). The loop then ORs in
      // each character difference over the shorter length, so the result is true only for equal
      // lengths and equal characters.
      var difference = left.Length ^ right.Length;
      for (var i = 0; i < left.Length && i < right.Length; i++)
      {
        difference |= left[i] ^ right[i];
      }

      return difference == 0;
    }

    private static ITokenHeader DecodeHeader(string encodedAuthHeader)
    {
      try
      {
        var keyBytes = Convert.FromBase64String(encodedAuthHeader);
        var jsonData = Encoding.GetString(keyBytes);
        return JsonConvert.DeserializeObject<TokenHeader>(jsonData);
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
        var keyBytes = Convert.FromBase64String(encodedPayload);
        var jsonData = Encoding.GetString(keyBytes);
        return JsonConvert.DeserializeObject<TokenPayload>(jsonData);
      }
      catch (Exception e)
      {
        throw new Exception("INTERR_TOKENDECODER_005", e);
      }
    }
  }
}
