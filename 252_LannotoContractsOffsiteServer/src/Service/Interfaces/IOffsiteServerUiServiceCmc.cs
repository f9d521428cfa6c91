using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces
{
	/// <summary>
	/// The offsite server's link to the central management console, as the UI service offers it.
	/// Routes are this build's (the console's are not in the first commit), in the form of
	/// IOffsiteServerUiServiceReplication's.
	/// </summary>
	[ServiceContract]
	public interface IOffsiteServerUiServiceCmc
	{
		[OperationContract]
		[WebInvoke(UriTemplate = "cmc/reconnect", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse ReconnectToCmc();

		[OperationContract]
		[WebInvoke(UriTemplate = "cmc/unregister", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse UnregisterFromCmc();

		[OperationContract]
		[WebInvoke(UriTemplate = "cmc/mspdetailsandaccounts", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse GetMspDetailsAndAccounts(CmcCredentialBrief cmcCredential);

		[OperationContract]
		[WebInvoke(UriTemplate = "cmc/register", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse RegisterToCmc(CmcRegistrationBrief registrationDetails);
	}
}
