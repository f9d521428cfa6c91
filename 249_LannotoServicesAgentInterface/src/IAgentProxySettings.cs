/*
 * Declares a WCF pair that saves and reads ProxyData, and both calls need a session token.
 */
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
	[ServiceContract]
	public interface IAgentProxySettings
	{
		[OperationContract]
		ServiceReturn SaveProxySettings(string sessionToken, ProxyData proxy);

		[OperationContract]
		ServiceReturn<ProxyData> GetProxySettings(string sessionToken);
	}
}
