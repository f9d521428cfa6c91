/*
 * Defines a WCF web contract for virtual machine backup settings: reading them, upserting them
 * together with reset flags in batches, pushing the VSS agent for a list of settings briefs, and
 * counting machines with CDP enabled. Every operation answers with a SimpleResponse serialized as
 * JSON.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface {
	[ServiceContract]
	public interface IUserInterfaceAdvancedSettings {
		[OperationContract, WebGet(BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse RetrieveVirtualMachineBackupSettings();

        /// <summary>
        /// WrappedRequest makes the POST body one object keyed by parameter names, for example
        /// {"backupSettingsBriefs":[...],"resetFlagBriefs":[...],"finalBatch":true}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpsertVirtualMachineBackupSettings(List<BackupSettingsBrief> backupSettingsBriefs, List<ResetFlagBrief> resetFlagBriefs, bool finalBatch);

		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse PushVssAgent(List<BackupSettingsBrief> backupSettingsBriefs); 

		[OperationContract, WebGet(BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetNumberOfVmsWithCdpEnabled();
	}
}
