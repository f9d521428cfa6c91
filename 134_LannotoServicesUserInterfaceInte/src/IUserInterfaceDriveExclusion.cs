/*
 * Declares a WCF contract with two bare POST operations that both take a BackupSettingsBrief as
 * the JSON body, and one GET that takes hostId and virtualMachineSystemId. All three return
 * SimpleResponse.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceDriveExclusion
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpsertVmExcludedDrives(BackupSettingsBrief backupSettingsBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DiscoverVirtualMachineDrives(BackupSettingsBrief backupSettingsBrief);

        /// <summary>
        /// Both identifiers come from the query string, for example
        /// SnapshotExists?hostId=a&amp;virtualMachineSystemId=b.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SnapshotExists(string hostId, string virtualMachineSystemId);

    }
}
