/*
 * Contract for the client that ties an offsite server to the Cmc API: it registers with portal
 * credentials, authenticates, syncs data, and answers cloud instructions. Registration state sits
 * in settable properties (AosMspDetails, AgentLoginDetails, AgentRsaKey), so whatever sets them is
 * shared with every later call on the same instance. Each Reply method takes the
 * InstructionContext of the instruction being answered and returns an AosCloudResult. That result
 * can then be passed to CheckOperationResult, and ReplyWithFailure sends an ErrorNotificationBrief
 * in place of a normal reply.
 */
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using WelleRix.Contracts.Dto.BaasApi;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Lannoto.Providers.OffsiteServer.CmcLink
{
	public interface IAosCmcApiClientProvider
	{
		AosMspDetails AosMspDetails { get; set; }

		AgentLoginDetails AgentLoginDetails { get; set; }

		/// <summary>
		/// Uses the same three portal credentials as Register but returns only the account details,
		/// with no server address or ports.
		/// </summary>
		AosMspDetails GetMspDetails(string portalKey, string portalUsername, string portalPassword);

		/// <summary>
		/// Held as an RSACryptoServiceProvider, so callers can use its RSA encrypt, decrypt and
		/// sign operations directly.
		/// </summary>
		RSACryptoServiceProvider AgentRsaKey { get; set; }

		/// <summary>
		/// Ports and server address are passed as strings, and the returned AgentLoginDetails has
		/// the same type as the AgentLoginDetails property.
		/// </summary>
		AgentLoginDetails Register(string portalKey, string portalUsername, string portalPassword, string aosProductVersion, string dataPort, string controlPort, string serverAddress);

		string BaasUsername { get; }

		/// <summary>
		/// clearCmcData defaults to false, so a plain UnRegister() call asks that stored Cmc data
		/// be kept.
		/// </summary>
		void UnRegister(bool clearCmcData = false);

		bool IsRegistered { get; }

		bool IsAuthenticated { get; }

		/// <summary>
		/// With the default false, callers leave it to the implementation whether to authenticate
		/// again; true requests it regardless.
		/// </summary>
		void Authenticate(bool forceAuthentication = false);

		void ClearAuthentication();

		void SetTimezone();

		void GenerateAndSendPkc();

		void UpdateOffsiteServerDetails(OffsiteServerDetails offsiteServerDetails);

		/// <summary>
		/// Generic overload whose return value is the payload of type T carried by the result.
		/// </summary>
		T CheckOperationResult<T>(AosCloudResult<T> cloudReturnResult);

		/// <summary>
		/// Overload for results with no payload; isErrorCode defaults to false.
		/// </summary>
		void CheckOperationResult(AosCloudResult cloudReturnResult, bool isErrorCode = false);

		void ReplyWithFailure(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief);

		bool SyncData(bool isFullSync);

		AosCloudResult ReplyToGetDriveList(InstructionContext instructionContext, DriveListResponse driveListResponse);

		AosCloudResult ReplyToAddAccount(InstructionContext instructionContext,
			List<BaasAccount> baasAccounts);

		AosCloudResult ReplyToDirectoryList(InstructionContext instructionContext,
			DirectoryListResponse directoryListResponse);

		AosCloudResult ReplyToForwardPassword(InstructionContext instructionContext,
			string accountId, string publicKey, string password);

		AosCloudResult ReplyToVerifyBackupLocation(InstructionContext instructionContext, VerifyBackupLocationResponse verifyBackupLocationResponse);

		AosCloudResult ReplyToCreateNewFolder(InstructionContext instructionContext, CreateNewFolderResponse createNewFolderResponse);

		AosCloudResult ReplyToDeleteAccount(InstructionContext instructionContext,
			List<string> accountIds);

		AosCloudResult ReplyToUpdateAccount(InstructionContext instructionContext,
			List<BaasAccount> baasAccounts);

		AosCloudResult ReplyToPushUpdate(InstructionContext instructionContext);

		AosCloudResult ReplyToRequestAccountBackupLocation(InstructionContext instructionContext,
			List<AccountBackupLocationResponse> accountBackupLocationResponses);

		AosCloudResult ReplyToUpdateAccountBackupLocation(InstructionContext instructionContext, bool success);

		AosCloudResult ReplyToGetAllOffsiteServerAccounts(InstructionContext instructionContext,
			List<BaasAccount> baasAccounts);

		AosCloudResult ReplyToVerifyOffsiteServerAccountPassword(InstructionContext instructionContext, bool match);

		void SocketConnect();

		void SocketDisconnect();
	}
}
