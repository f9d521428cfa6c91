/*
 * Offers token creation and reading for a subject. It holds the encryption and signing keys and
 * creates a fresh encoder or decoder on each call.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;

namespace Lannoto.PhysicalBackup.JsonWebToken
{
  public class TokenProvider : ITokenProvider
  {
    private readonly ICryptographyProvider cryptographyProvider;
    private readonly string encryptionKey;
    private readonly string signingKey;

    public TokenProvider(ICryptographyProvider cryptographyProvider, string encryptionKey, string signingKey)
    {
      this.cryptographyProvider = cryptographyProvider;
      this.encryptionKey = encryptionKey;
      this.signingKey = signingKey;
    }

    public string EncodeJsonWebToken(string subject, out ITokenPayload payload)
    {
      try
      {
        // Passed to the payload constructor together with the subject, and the out parameter lets
        // the caller read the payload that was encoded.
        const int validityInMinutes = 30;

        var encoder = new TokenEncoder(this.cryptographyProvider, this.encryptionKey);
        payload = new TokenPayload(subject, validityInMinutes);
                
        return encoder.Encode(payload, this.signingKey);
      }
      catch (Exception e)
      {
        throw new Exception("INTERR_TOKENPROVIDER_001", e);
      }
    }

    public Tuple<ITokenHeader, ITokenPayload> DecodeJsonWebToken(string jsonWebToken)
    {
      try
      {
        // A new decoder derives the AES parameters again from the stored key on each call, the
        // same key the encoder uses, so tokens from this provider round-trip.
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
