/*
 * Reads, creates, updates and reloads notification settings, and sends a test email, over HTTP
 * with JSON. Settings are read for one notificationType, an int given in the query string such as
 * ?notificationType=1. Create and update each take an email brief and an event-log
 * NotificationSettingsBrief together in one wrapped POST body. Each call answers with a
 * Dto.SimpleResponse.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceNotificationSettings
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetNotificationSettings(int notificationType);

        /// <summary>
        /// The body carries both briefs as
        /// {"emailNotificationSettingsBrief":{...},"eventLogNotificationSettingsBrief":{...}}, and
        /// UpdateNotificationSettings below uses the same member names.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse CreateNotificationSettings(Dto.NotificationSettingsBrief emailNotificationSettingsBrief, Dto.NotificationSettingsBrief eventLogNotificationSettingsBrief);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse UpdateNotificationSettings(Dto.NotificationSettingsBrief emailNotificationSettingsBrief, Dto.NotificationSettingsBrief eventLogNotificationSettingsBrief);

        /// <summary>
        /// Bare, unlike the two POSTs above: the body is a single NotificationSettingsBrief with no
        /// wrapping member.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse SendTestEmail(Dto.NotificationSettingsBrief notificationSettingsBrief);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse ReloadNotificationSettings();
    }
}
