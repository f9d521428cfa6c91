/*
 * Declares a WCF contract exposed over HTTP with JSON responses. Three GET operations read
 * schedules or subscribers through query-string parameters, and five POST operations take one or
 * more BackupScheduleItemBrief objects in the request body. Every operation returns
 * SimpleResponse, so callers unwrap each result from that shared envelope instead of from a type
 * specific to the operation.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceBackupScheduling
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetBackupSchedule(string id);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetSubscribers(string id);

        /// <summary>
        /// With no UriTemplate, WCF maps the call to the method name and puts the parameters in the
        /// query string, for example GetBackupSchedules?enabledOnly=true.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetBackupSchedules(bool enabledOnly);

        /// <summary>
        /// The request is bare, so the JSON body is the BackupScheduleItemBrief object itself, not
        /// an object with a property named after the parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse CreateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpdateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse CalculateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpsertBackupSchedules(List<BackupScheduleItemBrief> backupScheduleItemBriefs);

        /// <summary>
        /// WCF allows four parameters in one POST body only in wrapped style. The JSON object must
        /// have properties named backupScheduleItemBriefs, vmFilter, month and year, matching the
        /// parameter names exactly.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetPreviewDatesForSchedules(List<BackupScheduleItemBrief> backupScheduleItemBriefs,List<SummaryVirtualMachineBrief> vmFilter, int month, int year);
    }
}
