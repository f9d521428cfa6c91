/*
 * Reads and saves proxy settings over HTTP, returning a JSON Dto.SimpleResponse.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceProxySettings
    {
        /// <summary>
        /// WebInvoke with Method "GET" acts as a GET here; RequestFormat has no effect, since there
        /// are no parameters and no body.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse GetProxySettings();

        /// <summary>
        /// Bare body: the POST carries the ProxyData object itself.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse SaveProxySettings(Contracts.Data.Config.ProxyData proxyData);
    }
}
