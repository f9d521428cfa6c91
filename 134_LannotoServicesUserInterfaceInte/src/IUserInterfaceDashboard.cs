/*
 * Declares a WCF contract for dashboard data over HTTP with JSON responses. It has two
 * parameterless GET reads and six POST operations, and each POST takes a ChartQueryBrief and
 * returns SimpleResponse. Because the six Plot operations share one request type, a client can
 * build one query object and post it to any of them.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceDashboard
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DashboardShortcutStatus();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetUpcomingEvents();

        /// <summary>
        /// In the bare request style, the JSON body is the ChartQueryBrief object itself. Adding a
        /// second parameter to any Plot operation would require the wrapped style, which changes
        /// the body shape that clients send.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotBackupDriveStatus(ChartQueryBrief chartQueryBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotTotalBackupSizePerDay(ChartQueryBrief chartQueryBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotDataBackedUpPerDay(ChartQueryBrief chartQueryBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotAvgBackupDurationPerDay(ChartQueryBrief chartQueryBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotCompression(ChartQueryBrief chartQueryBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotDeduplicationRatio(ChartQueryBrief chartQueryBrief);
    }
}
