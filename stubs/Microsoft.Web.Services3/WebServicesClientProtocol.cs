// Stands in for Microsoft.Web.Services3.dll (WSE 3.0): the SOAP client base that the generated vSphere bindings derive from.
using System.Web.Services.Protocols;

namespace Microsoft.Web.Services3
{
    /// <summary>
    /// A SOAP client over HTTP. WSE adds WS-* headers (security, addressing) to each message;
    /// the product's bindings call none of them, so the plain SOAP client is all it needs.
    /// </summary>
    public class WebServicesClientProtocol : SoapHttpClientProtocol
    {
    }
}
