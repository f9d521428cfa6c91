/*
 * WCF REST contract for managing sandbox restore settings. It reads one setting by id or all of
 * them, and it creates, updates, deletes or upserts them. Reads are JSON GETs. Every write is a
 * POST whose JSON body is either a single setting brief or a list of briefs. Each operation
 * answers with a SimpleResponse.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
	[ServiceContract]
	public interface IUserInterfaceSandboxRestore
	{
		/// <summary>
		/// A GET carries no body, so the id arrives as a query-string parameter, and the result
		/// comes back as JSON.
		/// </summary>
		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse GetSandboxRestoreSetting(string id);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse GetSandboxRestoreSettings();

		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse CreateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief);

		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpdateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief);

		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DeleteSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief);
		

		/// <summary>
		/// The whole list travels in one request body, unlike the single-setting writes above.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse UpsertSandboxRestoreSettings(List<SandboxRestoreSettingBrief> sandboxRestoreSettingBriefs);


		
	}
}
