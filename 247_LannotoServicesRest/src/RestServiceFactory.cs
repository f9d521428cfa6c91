/*
 * Hosts the given handler object as a single instance in a WCF WebServiceHost. The host is
 * returned already open; the caller owns it and must close it.
 */
namespace Lannoto.Services.Rest
{
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using Lannoto.Services.Rest.Library.Interface;

    public static class RestServiceFactory
    {
        public static ServiceHost BuildService(IRestService handlerClass)
        {
            WebServiceHost serviceHostObject = new WebServiceHost(handlerClass);

            serviceHostObject.Open();

            return serviceHostObject;
        }
    }
}
