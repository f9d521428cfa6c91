/*
 * Decides whether an InstructionBrief may be acted on by checking an RSA signature over a JSON
 * form of it. The public method reads the instruction type from the payload and exempts two types.
 * For all other types it maps a copy of the brief to its signed shape and passes that, with the
 * supplied signature, to the private verifier. Both methods log any exception and return false, so
 * malformed input does not reach the caller as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using Newtonsoft.Json;

namespace WelleRix.Sdk.Provider.Security
{
    public class InstructionVerificationProvider :
        IInstructionVerificationProvider<InstructionBrief>
    {
        private readonly ICryptographyProvider _cryptographyProvider;
        private readonly string _instructionVerificationPublicKey;
        private readonly ILogProvider _logProvider;

        public InstructionVerificationProvider(
            ILogProvider logProvider,
            ICryptographyProvider cryptographyProvider,
            string instructionVerificationPublicKey)
        {
            _logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            _cryptographyProvider = cryptographyProvider ?? throw new ArgumentNullException(nameof(cryptographyProvider));
            _instructionVerificationPublicKey = instructionVerificationPublicKey;
        }

        public bool IsInstructionAuthorityVerified(InstructionBrief instruction)
        {
            try
            {
                // The payload is a JSON array and only the type of its first element is used. An
                // empty array gives null, the next line throws, and the catch returns false.
                var payload = JsonConvert.DeserializeObject<List<BaseInstruction>>(instruction.Payload).FirstOrDefault();

                // These two types are accepted without any signature check.
                if (payload.InstructionType == InstructionType.RestoreFile ||
                    payload.InstructionType == InstructionType.ExportSystemState)
                    return true;

                // A signed instruction cannot be verified without a configured key, so it is
                // refused at once.
                if (!string.IsNullOrEmpty(instruction.Signature) &&
                    string.IsNullOrEmpty(_instructionVerificationPublicKey)) return false;

                // Serializing and then deserializing produces a separate instance, so the mapping
                // never runs on the caller's object.
                var signedInstructionBrief = JsonConvert
                    .DeserializeObject<InstructionBrief>(JsonConvert.SerializeObject(instruction))
                    .ToSignedInstruction();

                return InstructionSignatureVerified(signedInstructionBrief,
                    instruction.Signature);
            }
            catch (Exception ex)
            {
                _logProvider.Error(ex, null, nameof(IsInstructionAuthorityVerified));
                return false;
            }
        }

        private bool InstructionSignatureVerified(SignedInstructionBrief signedInstruction,
            string signedData)
        {
            try
            {
                // The signature covers the exact UTF-8 bytes of this JSON, so any change to the
                // properties of SignedInstructionBrief, their order or their formatting makes
                // existing signatures fail.
                var instructionJson = JsonConvert.SerializeObject(signedInstruction);

                // The configured key is Base64 of UTF-8 RSA key XML, so it is decoded in two steps
                // before it is imported.
                var data = Convert.FromBase64String(_instructionVerificationPublicKey);
                var publicKeyXml = Encoding.UTF8.GetString(data);
                var rsaKey = new RSACryptoServiceProvider();
                _cryptographyProvider.FromXmlString(rsaKey, publicKeyXml);

                // Hashes the JSON bytes with SHA-512 and checks the result against the
                // Base64-decoded signature. Invalid Base64 in either input throws and ends in the
                // catch below.
                return rsaKey.VerifyData(
                    Encoding.UTF8.GetBytes(instructionJson),
                    CryptoConfig.MapNameToOID("SHA512"),
                    Convert.FromBase64String(signedData));
            }
            catch (Exception ex)
            {
                _logProvider.Error(ex, null, nameof(InstructionSignatureVerified));
                return false;
            }
        }
    }
}
