/*
 * Defines the WCF web contract for backup retention: listing available policies, upserting new
 * ones, mapping a policy and marking the retention notification as seen, each returning a
 * SimpleResponse as JSON.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface {
	[ServiceContract]
	public interface IUserInterfaceBackupRetention {
		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetAllAvailableRetentionPolicies();

		/// <summary>
		/// No BodyStyle is set, so it stays Bare: the JSON body is the request brief itself, not an
		/// object keyed by the parameter name.
		/// </summary>
		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse UpsertNewRetentionPolicies(UpdateRetentionPoliciesRequestBrief updateRetentionPoliciesRequestBrief);

		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse MapBackupRetentionPolicy(RetentionPolicyBrief retentionPolicyBrief);

		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse SetRetentionNotificationSeen();
	}
}
