/*
 * Tests two pieces of the instruction SDK. The first maps HTTP statuses to a result outcome and
 * error severity. The second checks an instruction's RSA signature against a portal public key.
 * The verification test signs an instruction with a fresh 2048-bit key. It then checks that the
 * signature verifies, that changing a field after signing breaks it, and that a verifier built
 * with no key accepts nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Provider.Security;
using Xunit;

namespace Sdk.Tests
{
    public class WelleRixTests
    {
        /// <summary>
        /// Drops every log call; the label method returns "type.method" so callers that build
        /// labels still get a non-null string.
        /// </summary>
        private sealed class SilentLog : ILogProvider
        {
            public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null) => typeName + "." + methodName;
            public void Info(string message, string methodName = "") { }
            public void Error(Exception ex, string message = null, string methodName = "") { }
            public void Trace(string methodName, string message) { }
            public void Trace(Exception ex, string methodName, string message = null) { }
            public void Debug(string methodName, string message) { }
            public void Debug(Exception ex, string methodName, string message = null) { }
        }

        [Fact]
        public void HttpStatusMapsToOutcomeAndSeverity()
        {
            var ok = new HttpResponse(HttpStatusCode.OK, new WebHeaderCollection(), "").ToCloudReturnResult();
            Assert.Equal(Outcome.Successful, ok.Outcome);
            Assert.Null(ok.ErrorDetails);

            // A 301 is neither success nor failure: outcome Warning with error details of Warning
            // severity.
            var moved = new HttpResponse(HttpStatusCode.Moved, new WebHeaderCollection(), "").ToCloudReturnResult();
            Assert.Equal(Outcome.Warning, moved.Outcome);
            Assert.Equal(ErrorSeverity.Warning, moved.ErrorDetails.Severity);

            var missing = new HttpResponse(HttpStatusCode.NotFound, new WebHeaderCollection(), "").ToCloudReturnResult();
            Assert.Equal(Outcome.Failed, missing.Outcome);
            Assert.Equal(ErrorSeverity.Critical, missing.ErrorDetails.Severity);
            // The error code is the numeric status as text, not its enum name.
            Assert.Equal("404", missing.ErrorDetails.ErrorCode);
        }

        [Fact]
        public void OnlyInstructionsSignedByThePortalKeyAreVerified()
        {
            using (var portalKey = new RSACryptoServiceProvider(2048))
            {
                // The verifier receives the public half only, since ToXmlString(false) leaves out
                // the private parameters. It is passed as UTF-8 XML encoded in base64.
                string publicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(portalKey.ToXmlString(false)));
                var verifier = new InstructionVerificationProvider(new SilentLog(), new CryptographyProvider(), publicKey);

                var instruction = new InstructionBrief
                {
                    InstructionId = "i-1",
                    ClientId = "agent-7",
                    Payload = JsonConvert.SerializeObject(new List<BaseInstruction> { new BaseInstruction { InstructionType = InstructionType.Backup } }),
                };
                // The signed bytes are the JSON of ToSignedInstruction(), not of the instruction
                // itself, and they are taken before Signature is set.
                byte[] signed = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(instruction.ToSignedInstruction()));
                // RSACryptoServiceProvider.SignData with a SHA-512 OID hashes the bytes and signs
                // them with PKCS#1 v1.5 padding.
                instruction.Signature = Convert.ToBase64String(portalKey.SignData(signed, CryptoConfig.MapNameToOID("SHA512")));

                Assert.True(verifier.IsInstructionAuthorityVerified(instruction));

                // Changing ClientId after signing makes verification fail, which shows ClientId is
                // part of the signed data.
                instruction.ClientId = "agent-8";
                Assert.False(verifier.IsInstructionAuthorityVerified(instruction));

                // With a null key the verifier returns false rather than throwing.
                Assert.False(new InstructionVerificationProvider(new SilentLog(), new CryptographyProvider(), null).IsInstructionAuthorityVerified(instruction));
            }
        }
    }
}
