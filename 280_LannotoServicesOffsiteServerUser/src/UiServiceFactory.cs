using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using Lannoto.Base.Security;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;

namespace Lannoto.Services.OffsiteServer.UserInterface
{
    public static class UiServiceFactory
    {
        /// <summary>
        /// Builds and configures an OffsiteServer UI Host using the supplied <param name="handlerClass"></param>.
        /// </summary>
        /// <returns>The configured host</returns>
        public static ServiceHost BuildService(IOffsiteServerUiService handlerClass)
        {
            // WebServiceHost takes its base address and endpoints from configuration and the
            // service type.
            WebServiceHost serviceHost = new WebServiceHost(handlerClass);
            // Opening here means the caller receives a host that is already listening; any failure
            // to open throws to the caller.
            serviceHost.Open();
            return serviceHost;
        }
    }
}
