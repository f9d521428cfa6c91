/*
 * Declares how API URLs and key pairs are built from API and call identifiers, how response
 * headers are processed, and how calls are gated through CanRun and ResetCanRun.
 */
using System;
using System.Net;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.RulesOfEngagement;

namespace Lannoto.Contracts.Interfaces.CmcRuleProvider
{
	public interface ICmcRuleProvider
	{
		/// <summary>
		/// Returns the base URL and hands back the matching key pair through the out parameter.
		/// </summary>
		string GetBaseUrl(ApiIdentifier apiIdentifier, out ApiKeyPair apiKey);

		string GetApiUrl(ApiCallIdentifier apiCallIdentifier, string baseUrl, params object[] args);

		string GetApiUrl(ApiCallIdentifier apiCallIdentifier);

		/// <summary>
		/// Hands back a key pair through an out parameter, as GetBaseUrl does, and takes args for
		/// the URL.
		/// </summary>
		string GetFullApiUrl(ApiCallIdentifier apiCallIdentifier, out ApiKeyPair apiKey, params object[] args);

		Int32 GetSignalerPort();

		SdkRulesOfEngagement<ApiCallIdentifier> GetRulesOfEngagement();

		void ProcessHeaders(WebHeaderCollection webHeaderCollection);

		bool CanRun(ApiCallIdentifier apiCallIdentifier);

		void ResetCanRun(ApiCallIdentifier apiCallIdentifier);

		void DiscoverRegion(string accessKey);

		void ResetApiInstance();
	}
}
