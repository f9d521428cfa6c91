/*
 * Defines the WCF web contract for backup location pools: listing them with optional mapping of
 * subscribers and virtual machine summaries, fetching, creating, updating, deleting and upserting
 * a pool, switching its default status and updating backup priorities. Each operation returns a
 * SimpleResponse as JSON. Operations taking only simple values are GETs bound from the query
 * string, while those taking briefs or lists are POSTs with a wrapped JSON body.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface {
	[ServiceContract]
	public interface IUserInterfaceBackupLocationPools {
		/// <summary>
		/// With no UriTemplate, WebGet maps each parameter to a query string value of the same
		/// name, as in
		/// GetAllBackupLocationPools?mapSubscribers=true&amp;mapVirtualMachineSummaries=false.
		/// </summary>
		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetAllBackupLocationPools(
			bool mapSubscribers,
			bool mapVirtualMachineSummaries
		);

		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetBackupLocationPools(
			bool isPrimary,
			bool mapSubscribers
		);

		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse GetBackupLocationPool(
			string backupLocationPoolId);

		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse DeleteBackupLocationPool(
			string backupLocationPoolId);

		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse CreateBackupLocationPool(
			BackupLocationPoolBrief backupLocationPool);

		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse UpdateBackupLocationPool(
			BackupLocationPoolBrief backupLocationPool);

		/// <summary>
		/// One call carries the pools, the reset flags and a security challenge brief, sent as
		/// three keys of a single wrapped JSON object.
		/// </summary>
		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse UpsertBackupLocationPool(
			List<BackupLocationPoolBrief> backupLocationPoolBriefs,
			List<ResetFlagBrief> resetFlagBriefs,
			SecurityChallengeCredentialsBrief securityBrief);

		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse ToggleBackupLocationPoolDefaultStatus(
			string backupLocationPoolId,
			bool isPrimary,
			bool isDefault
		);

		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse UpdateBackupPriorities(
			List<BackupPriorityBrief> backupPriorityBriefs);
	}
}
