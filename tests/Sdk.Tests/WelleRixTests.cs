using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Settings;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Office;
using WelleRix.Sdk.Provider.Security;
using Xunit;

namespace Sdk.Tests
{
    public class WelleRixTests
    {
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

            var moved = new HttpResponse(HttpStatusCode.Moved, new WebHeaderCollection(), "").ToCloudReturnResult();
            Assert.Equal(Outcome.Warning, moved.Outcome);
            Assert.Equal(ErrorSeverity.Warning, moved.ErrorDetails.Severity);

            var missing = new HttpResponse(HttpStatusCode.NotFound, new WebHeaderCollection(), "").ToCloudReturnResult();
            Assert.Equal(Outcome.Failed, missing.Outcome);
            Assert.Equal(ErrorSeverity.Critical, missing.ErrorDetails.Severity);
            Assert.Equal("404", missing.ErrorDetails.ErrorCode);
        }

        [Fact]
        public void OnlyInstructionsSignedByThePortalKeyAreVerified()
        {
            using (var portalKey = new RSACryptoServiceProvider(2048))
            {
                string publicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(portalKey.ToXmlString(false)));
                var verifier = new InstructionVerificationProvider(new SilentLog(), new CryptographyProvider(), publicKey);

                var instruction = new InstructionBrief
                {
                    InstructionId = "i-1",
                    ClientId = "agent-7",
                    Payload = JsonConvert.SerializeObject(new List<BaseInstruction> { new BaseInstruction { InstructionType = InstructionType.Backup } }),
                };
                byte[] signed = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(instruction.ToSignedInstruction()));
                instruction.Signature = Convert.ToBase64String(portalKey.SignData(signed, CryptoConfig.MapNameToOID("SHA512")));

                Assert.True(verifier.IsInstructionAuthorityVerified(instruction));

                instruction.ClientId = "agent-8";
                Assert.False(verifier.IsInstructionAuthorityVerified(instruction));

                Assert.False(new InstructionVerificationProvider(new SilentLog(), new CryptographyProvider(), null).IsInstructionAuthorityVerified(instruction));
            }
        }

        /// <summary>
        /// Stands in for the portal behind the Office SDK's roe client: answers each call with the
        /// status set for it (200 otherwise) and records what was sent.
        /// </summary>
        private sealed class PortalRoeClient : IBaseRoeClient<OfficeApiCallIdentifier>
        {
            public readonly Dictionary<OfficeApiCallIdentifier, HttpStatusCode> Statuses = new Dictionary<OfficeApiCallIdentifier, HttpStatusCode>();
            public readonly List<OfficeApiCallIdentifier> Sent = new List<OfficeApiCallIdentifier>();
            public event Action OnUnauthorized;
            public Dictionary<string, SdkRulesOfEngagement<OfficeApiCallIdentifier>> RulesOfEngagement { get; set; }
            public HttpResponse ProcessRequest(HttpMethodType method, OfficeApiCallIdentifier apiCallIdentifier, object requestData = null, Dictionary<string, string> headers = null, params object[] args)
            {
                Sent.Add(apiCallIdentifier);
                return new HttpResponse(Statuses.TryGetValue(apiCallIdentifier, out var status) ? status : HttpStatusCode.OK, new WebHeaderCollection(), "");
            }
            public HttpResponse ProcessRequest(HttpMethodType method, string routeUrl, ApiIdentifier apiIdentifier, object requestData = null, Dictionary<string, string> headers = null, params object[] args) => throw new NotSupportedException();
            public void ProcessHeaders(WebHeaderCollection webHeaderCollection) { }
            public void SetRegionId(string regionId) { }
        }

        private static OfficeSdkProvider OfficeSdkWith(PortalRoeClient portal)
        {
            var sdk = new OfficeSdkProvider(new CmcSdkSettings(Path.Combine(Path.GetTempPath(), "office-" + Guid.NewGuid()), new CmcApiKeys("platform-key", "product-key"), "http://127.0.0.1:1", false), "region-1");
            object roeClient = typeof(OfficeSdkProvider).GetField("roeClient", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sdk);
            roeClient.GetType().GetField("baseRoeClient", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(roeClient, portal);
            return sdk;
        }

        [Fact]
        public void InPlaceArchiveRestoreReportFailsWhenTheInPlaceSendFails()
        {
            var portal = new PortalRoeClient();
            portal.Statuses[OfficeApiCallIdentifier.ReportInPlaceArchiveMailboxRestoreResult] = HttpStatusCode.InternalServerError;

            var result = OfficeSdkWith(portal).InPlaceArchiveMailbox.ReportInPlaceArchiveMailboxRestoreResult(new List<ArchiveRestoreResult>
            {
                new ArchiveRestoreResult { MailboxRestoreDestinationPayload = new ToFileRestoreDestination() },
                new ArchiveRestoreResult { MailboxRestoreDestinationPayload = new ToMailboxRestoreDestination() },
            });

            Assert.Equal(2, portal.Sent.Count);
            Assert.Equal(Outcome.Failed, result.Outcome);
            Assert.Equal(HttpStatusCode.InternalServerError, result.HttpStatusCode);
        }

        [Fact]
        public void TeamworkRestoreReportSendsBothExportAndTeamworkResults()
        {
            var portal = new PortalRoeClient();
            var sdk = OfficeSdkWith(portal);
            var results = new List<TeamworkRestoreResult>
            {
                new TeamworkRestoreResult { TeamworkRestoreDestinationPayload = new ToHtmlTeamworkRestoreDestination() },
                new TeamworkRestoreResult { TeamworkRestoreDestinationPayload = new ToTeamworkRestoreDestination() },
            };

            Assert.Equal(Outcome.Successful, sdk.Teamwork.ReportTeamworkRestoreResult(results).Outcome);
            Assert.Equal(new List<OfficeApiCallIdentifier> { OfficeApiCallIdentifier.ReportTeamworkRestoreToZipResult, OfficeApiCallIdentifier.ReportTeamworkRestoreToTeamResult }, portal.Sent);

            portal.Statuses[OfficeApiCallIdentifier.ReportTeamworkRestoreToTeamResult] = HttpStatusCode.InternalServerError;
            Assert.Equal(Outcome.Failed, sdk.Teamwork.ReportTeamworkRestoreResult(results).Outcome);
        }
    }
}
