/*
 * Wraps the given handler object as a singleton in a WCF web host and opens it so it starts
 * listening. The open host is returned for the caller to close later.
 */
using Lannoto.Base.Security;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Lannoto.Services.Rest.Library.Interface;

namespace Lannoto.Services.Rest
{
    public static class RestServiceFactory
    {
        public static ServiceHost BuildService(IRestService handlerClass)
        {
            var webHost = new WebServiceHost(handlerClass);
            webHost.Open();
            return webHost;
        }
    }
}
