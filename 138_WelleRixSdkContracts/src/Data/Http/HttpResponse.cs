/*
 * Bundles an HTTP reply as status code, header collection and body text; the constructor takes all
 * three and every property stays settable afterwards.
 */
using System.Net;

namespace WelleRix.Sdk.Contracts.Data.Http
{
    public class HttpResponse
    {
        public HttpResponse(HttpStatusCode statusCode, WebHeaderCollection headers, string responseData)
        {
            StatusCode = statusCode;
            Headers = headers;
            ResponseData = responseData;
        }

        public HttpStatusCode StatusCode { get; set; }

        public WebHeaderCollection Headers { get; set; }

        public string ResponseData { get; set; }
    }
}
