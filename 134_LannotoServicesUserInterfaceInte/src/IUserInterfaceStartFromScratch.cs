/*
 * WCF REST contract for starting from scratch and for fetching reset flags tied to changes in
 * backup settings, the encryption key or the primary location. Three operations POST a JSON list
 * of briefs. The encryption-key query is a GET. All four return a SimpleResponse.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
	[ServiceContract]
	public interface IUserInterfaceStartFromScratch
	{
		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse StartFromScratch(List<ResetParametersBrief> resetParametersBriefs);

		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetResetFlagsForChangeInSettings(List<BackupSettingsBrief> backupSettingsBriefs);

        /// <summary>
        /// This is the only operation here that takes no input, so it is exposed as a plain GET.
        /// </summary>
        [OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetResetFlagsForChangeInEncryptionKey();

		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetResetFlagsForChangeInPrimaryLocation(List<BackupLocationPoolBrief> backupLocationPoolBriefs);
	}
}
