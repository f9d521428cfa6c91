/*
 * Contract for a connection to the offsite server's control service. StartSession returns a
 * SessionResponse. Every other call except UpsertEntityRetentionPolicies returns a response and
 * takes a session id string, such as the one that response carries: job start, instructions and
 * end, bus transfer, restore details, retention policies, installation id and EndSession.
 */
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Store.AosV7.Contracts
{
	public interface IAosConnection
	{
		SessionResponse StartSession(
			ControlConnectionDetails connDetails, SessionDetails sessionDetails);

		BaseResponse EndSession(string sessionId);

		StartJobResponse StartJob(JobDetails jobDetails, string sessionId, bool async);

		InstructionResponse SendJobInstruction(
			Instruction instruction, string sessionId);

		JobResultResponse EndJob(string sessionId);

		StartBusTransferResponse StartBusTransfer(string sessionId);

		RestoreDetailsResponse GetRestoreDetails(RestoreDetailsRequest restoreDetailsRequest, string sessionId);

		void UpsertEntityRetentionPolicies(System.Collections.Generic.IList<EntityRetentionPolicy> entityRetentionPolicy, string sessionId);

		InstallationIdResponse GetInstallationId(string sessionId);
	}
}
