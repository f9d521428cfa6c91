/*
 * Holds at most one WCF client at a time. StartSession replaces any earlier client, and every
 * other call goes through Service, which throws while no client is open. EndSession or Dispose
 * drops the client, so calls must come between StartSession and EndSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.AosV7.Wcf;
using Lannoto.AosV7.Wcf.Service.Interfaces;
using Lannoto.Common.Backup;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.AosV7.Contracts;

namespace Lannoto.Store.AosV7.Wcf
{
	/// <summary>
	/// IAosConnection over the offsite server's WCF control channel. StartSession opens the client
	/// (and checks the server's protocol version when a check is given); EndSession and Dispose
	/// close it. A failed response throws, except EndSession's, which the caller checks.
	/// </summary>
	public class AosWcfConnection : IAosConnection, IDisposable
	{
		private readonly Action<ProductProtocolVersion> checkServerVersion;
		private SimpleWcfClient<IOffsiteServerRestService> client;

		public AosWcfConnection(Action<ProductProtocolVersion> checkServerVersion = null)
		{
			this.checkServerVersion = checkServerVersion;
		}

		private IOffsiteServerRestService Service =>
			client?.Channel ?? throw new InvalidOperationException("No offsite server session was started");

		public SessionResponse StartSession(ControlConnectionDetails connDetails, SessionDetails sessionDetails)
		{
			// Closes any client left from an earlier session before a new one is opened.
			Dispose();
			// This first client logs in with the user's credentials only to obtain the session's
			// token.
			client = AosClient.Create(connDetails.ServerAddress, connDetails.ServerPort, connDetails.UserName, connDetails.Password);
			var response = Checked(client.Channel.StartSession(sessionDetails));
			// Runs after the error check, so the version hook only sees a successful response.
			checkServerVersion?.Invoke(response.ProductProtocolVersion);
			// Calls in the session go with its token (the server authorizes them by it), as the other
			// control-channel clients do (ControlConnectionDetails.SetAuthenticatedDetails).
			client.Close();
			client = AosClient.Create(connDetails.ServerAddress, connDetails.ServerPort, ControlConnectionDetails.LannotoAosControlUsername, response.Jwt);
			return response;
		}

		public BaseResponse EndSession(string sessionId)
		{
			try
			{
				// This call is not passed through Checked, so a failed response is returned to the
				// caller. The finally closes the client whether the call returns or throws.
				return Service.EndSession(sessionId);
			}
			finally
			{
				Dispose();
			}
		}

		public StartJobResponse StartJob(JobDetails jobDetails, string sessionId, bool async) =>
			Checked(Service.StartJob(sessionId, async, jobDetails));

		public InstructionResponse SendJobInstruction(Instruction instruction, string sessionId) =>
			Checked(Service.SendInstructionToJob(sessionId, false, instruction));

		public JobResultResponse EndJob(string sessionId) => Checked(Service.EndJob(sessionId, false));

		public StartBusTransferResponse StartBusTransfer(string sessionId) => Checked(Service.StartBusTransfer(sessionId));

		public RestoreDetailsResponse GetRestoreDetails(RestoreDetailsRequest restoreDetailsRequest, string sessionId) =>
			Checked(Service.GetRestoreDetails(sessionId, restoreDetailsRequest));

		/// <summary>
		/// ToList builds the list that the service call takes; the checked response is then
		/// discarded.
		/// </summary>
		public void UpsertEntityRetentionPolicies(IList<EntityRetentionPolicy> entityRetentionPolicy, string sessionId) =>
			Checked(Service.UpdateRetentionPolicies(sessionId, entityRetentionPolicy.ToList()));

		public InstallationIdResponse GetInstallationId(string sessionId) => Checked(Service.GetInstallationId(sessionId));

		/// <summary>
		/// Clearing the field makes a repeat call do nothing, and it makes Service throw until the
		/// next StartSession.
		/// </summary>
		public void Dispose()
		{
			client?.Close();
			client = null;
		}

		private static T Checked<T>(T response) where T : BaseResponse
		{
			// Throws for an error response, so the wrapped methods only ever hand back successful
			// ones.
			response.ThrowIfError();
			return response;
		}
	}
}
