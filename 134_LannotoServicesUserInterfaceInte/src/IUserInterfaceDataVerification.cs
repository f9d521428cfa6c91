/*
 * Declares a WCF contract with two parameterless GET reads, for settings and for a report, and two
 * wrapped POST operations that each take a single DTO. Every operation returns SimpleResponse as
 * JSON.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceDataVerification
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetDataVerificationSettings();

        /// <summary>
        /// This uses the wrapped style with one parameter, so the body is
        /// {"dataVerificationSettingBrief": {...}}. Other single-DTO operations in these contracts
        /// use bare bodies instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SetDataVerificationSettings(DataVerificationSettingBrief dataVerificationSettingBrief);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetDataVerificationReport();

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse DismissAffectedVirtualMachine(AffectedVirtualMachineBrief affectedVirtualMachineBrief);
    }
}
