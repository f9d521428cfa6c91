using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.AosV7.Wcf.Service.Interfaces
{
	/// <summary>
	/// The offsite server's control channel (net.tcp): StartSession returns the session id that
	/// every other call takes. Failures come back in the response's error fields.
	/// </summary>
	[ServiceContract]
	public interface IOffsiteServerRestService
	{
		[OperationContract]
		SessionResponse StartSession(SessionDetails session);

		[OperationContract]
		BaseResponse EndSession(string sessionId);

		[OperationContract]
		StartJobResponse StartJob(string sessionId, bool async, JobDetails jobDetails);

		[OperationContract]
		InstructionResponse SendInstructionToJob(string sessionId, bool async, Instruction instruction);

		[OperationContract]
		JobStatusResponse GetJobStatus(string sessionId);

		[OperationContract]
		JobResultResponse EndJob(string sessionId, bool async);

		[OperationContract]
		StartBusTransferResponse StartBusTransfer(string sessionId);

		[OperationContract]
		BaseResponse UpdateRetentionPolicies(string sessionId, List<EntityRetentionPolicy> retentionPolicies);

		[OperationContract]
		InstallationIdResponse GetInstallationId(string sessionId);

		[OperationContract]
		RestoreDetailsResponse GetRestoreDetails(string sessionId, RestoreDetailsRequest restoreDetailsRequest);
	}
}
