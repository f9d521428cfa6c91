/*
 * Declares the WCF operations that link the agent to an MSP portal: status checks, connection
 * tests, connecting, reconnecting, unregistering and related calls. Every member except
 * HandleSubscriptionLicense takes a session token. Results beyond the ServiceReturn come back
 * through out parameters.
 */
using System.ServiceModel;

using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Data.Services;

using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.Licensing;

namespace Lannoto.Services.Agent.Interface
{
	[ServiceContract]
	public interface IAgentMspLink
	{
        [OperationContract]
        ServiceReturn HandleSubscriptionLicense(bool force);

        [OperationContract]
        ServiceReturn IsLannotoRmmAvailable(string sessionToken, out bool isAvailable);

        [OperationContract]
		ServiceReturn MspGetStatus(string sessionToken, out MspStatus mspStatus);

		/// <summary>
		/// Takes portal credentials and returns an MspStatus. MspConnect also needs entityId and
		/// allowManagement but has no out value.
		/// </summary>
		[OperationContract]
		ServiceReturn MspTestConnection(string sessionToken, string portalKeyOrUsername, string portalPassword, out MspStatus mspStatus);

		[OperationContract]
		ServiceReturn MspConnect(string sessionToken, string entityId, string portalKeyOrUsername, string portalPassword, bool allowManagement);

		[OperationContract]
		ServiceReturn MspReconnect(string sessionToken);

		/// <summary>
		/// Needs SecurityChallengeCredentials in addition to the session token.
		/// </summary>
		[OperationContract]
		ServiceReturn MspUnregister(string sessionToken, SecurityChallengeCredentials securityChallengeCredentials);
		
		[OperationContract]
		ServiceReturn MspSendInfrastructureAsync(string sessionToken);

		/// <summary>
		/// Returns the message text and an isBeta flag as out values.
		/// </summary>
		[OperationContract]
		ServiceReturn MspRetrieveRegisterWelcomeMessage(string sessionToken, out string message, out bool isBeta);
	}
}
